namespace CoreEntities.DTO.MobielJkn
{
    /// <summary>A queue booking of a patient without JKN, with its poli's queue status.</summary>
    public class NonJknResponse
    {
        public string kodebooking { get; set; }
        public string nomorantrean { get; set; }
        public int angkaantrean { get; set; }
        public string kodepoli { get; set; }
        public string namapoli { get; set; }
        public string tanggalperiksa { get; set; }
        public long estimasidilayani { get; set; }
        public int totalantrean { get; set; }
        public int sisaantrean { get; set; }
        public string antreanpanggil { get; set; }
        public string keterangan { get; set; }
    }
}
