namespace CoreEntities.DTO.Sertisign
{
    /// <summary>One signer of a document sent to Sertisign.</summary>
    public class SertisignDto
    {
        public string Keyword { get; set; }
        public string Pin { get; set; }
        public string Identifier { get; set; }
        public string SignValue { get; set; }
    }
}
