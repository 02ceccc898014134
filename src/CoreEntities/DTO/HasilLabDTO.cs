namespace CoreEntities.DTO
{
    /// <summary>A laboratory result of a case as the lab system (VCLAB) hands it out for the claim documents.</summary>
    public class HasilLabDTO
    {
        public string caseID { get; set; }
        public string noMedicalRecord { get; set; }
        public string patientName { get; set; }
        public string caseType { get; set; }
        public string admissionDate { get; set; }
    }
}
