/*
 * Holds the folder path where resumes are saved for Sertisign.
 */
namespace CoreEntities.DTO
{
    public class SertisignSettings
    {
        public string SavePathResume { get; set; }
    }
}
