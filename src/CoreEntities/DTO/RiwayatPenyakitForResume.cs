namespace CoreEntities.DTO
{
    /// <summary>A keluhan row picked up for the resume medis.</summary>
    public class RiwayatPenyakitForResume
    {
        public int IdKeluhan { get; set; }
        public DateTime TanggalKeluhan { get; set; }
        public DateTime WaktuKeluhan { get; set; }
        public string Subject { get; set; }
        public string EncounterId { get; set; }
    }
}
