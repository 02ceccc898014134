namespace CoreEntities.Dtos
{
    /// <summary>Who asks the anamnesis service for a signed resume of a case.</summary>
    public class PdfAnamneseSignedRequest
    {
        public int case_id { get; set; }
        public int user_id { get; set; }
    }
}
