/*
 * A visit with its intake date, SatuSehat encounter id, category, JWT id and an optional
 * update-status flag.
 */
namespace CoreEntities.Model
{
    public class Case
    {
        public string CaseId { get; set; }
        public DateTime? IntakeDate { get; set; }
        public string EncounterSatusSehatId { get; set; }
        public string Category { get; set; }
        public string JwtId { get; set; }
        public bool? UpdateStatusCode { get; set; }
    }
}
