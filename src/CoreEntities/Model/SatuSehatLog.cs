/*
 * One logged SatuSehat exchange for a case: the returned SatuSehat id, the encounter, doctor and
 * patient ids, the status, the creator, an optional creation time and the JWT id.
 */
namespace CoreEntities.Model
{
    public class SatuSehatLog
    {
        public int SatuSehatLogId { get; set; }
        public string SatuSehatId { get; set; }
        public string CaseId { get; set; }
        public string CreateBy { get; set; }
        public string IdSsEncounter { get; set; }
        public string IdSsNikDokter { get; set; }
        public string IdSsNikPasien { get; set; }
        public string status { get; set; }
        public DateTime? createTime { get; set; }
        public string JwtId { get; set; }
    }
}
