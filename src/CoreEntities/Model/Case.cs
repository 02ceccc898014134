namespace CoreEntities.Model
{
    public class Case
    {
        public DateTime? IntakeDate { get; set; }
        public string EncounterSatusSehatId { get; set; }
        public string Category { get; set; }
    }
}
