/*
 * The patient, encounter and doctor SatuSehat ids are plain strings, and IsDeleted and UpdateTime
 * are nullable, so any unset value reads as null.
 */
namespace CoreEntities.Model
{
    /// <summary>An outpatient visit and its SatuSehat ids.</summary>
    public class CaseRajal
    {
        public string CaseId { get; set; }
        public bool? IsDeleted { get; set; }
        public string IdSsNikPasien { get; set; }
        public string IdSsEncounter { get; set; }
        public string IdSsNikDokter { get; set; }
        public DateTime? UpdateTime { get; set; }
        public string UpdateBy { get; set; }
    }
}
