namespace CoreEntities.DTO
{
    /// <summary>The signing service's answer: the signed PDF's download URL, file name, SHA-1 and Base64.</summary>
    public class GeneratePdfDto
    {
        public bool success { get; set; }
        public GeneratePdfData data { get; set; }
    }

    public class GeneratePdfData
    {
        public string downloadUrl { get; set; }
        public string filename { get; set; }
        public string sha1 { get; set; }
        public string string64 { get; set; }
    }
}
