namespace CoreEntities.DTO
{
    public class EklaimSetting
    {
        public string CompanyAnsurance { get; set; }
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
    }
}
