namespace CoreEntities.DTO.MobielJkn
{
    /// <summary>A queue request of a patient without JKN, from the hospital's mobile app.</summary>
    public class NonJknRequest
    {
        public string kodepoli { get; set; }
        public string tanggalperiksa { get; set; }
        public string keluhan { get; set; }
        public int kodedokter { get; set; }
        public string norm { get; set; }
        public string useridmobile { get; set; }
        public string keterangan { get; set; }
    }
}
