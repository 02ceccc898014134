/*
 * Settings for the E-Klaim documents and service: header text and logo, signature images and their
 * paths, contact and signing city, doctor ids for pathology and lab, insurer names, a
 * BPJS-guarantor flag, and the ws.php URL with its key.
 */
namespace CoreEntities.DTO
{
    public class EklaimSetting
    {
        public string[] CompanyAnsurance { get; set; }
        public string CompanyHeader { get; set; }
        public string IdDokterAnatomi { get; set; }
        public string IdDokterLab { get; set; }
        public bool IsPenjaminBpjs { get; set; }
        public string LogoHeader { get; set; }
        public string NoTelpKonfirmasi { get; set; }
        public string PathDoctorSign { get; set; }
        public string PathLogoHeader { get; set; }
        public string PathPetugasSign { get; set; }
        public string QrValueDigitalSign { get; set; }
        public string SignCity { get; set; }
        /// <summary>The E-Klaim web service (ws.php) and its 64-hex-character encryption key.</summary>
        public string EklaimUrl { get; set; }
        public string EklaimKey { get; set; }
    }
}
