/*
 * One answer shape for the queue, quota and operation-schedule replies; each reply fills only its
 * own fields. Numeric fields are not nullable, so an unset quota, count or time reads as 0 and
 * cannot be told apart from a real zero. estimasidilayani and lastupdate are long, while the dates
 * stay as text.
 */
namespace CoreEntities.DTO.MobielJkn
{
    /// <summary>The hospital's answer to Mobile JKN: queue number, queue status, operation schedule.</summary>
    public class JknResponse
    {
        public string nomorantrean { get; set; }
        public int angkaantrean { get; set; }
        public string kodebooking { get; set; }
        public string norm { get; set; }
        public string kodepoli { get; set; }
        public string namapoli { get; set; }
        public string namadokter { get; set; }
        public long estimasidilayani { get; set; }
        public int totalantrean { get; set; }
        public int sisaantrean { get; set; }
        public string antreanpanggil { get; set; }
        public int waktutunggu { get; set; }
        public int sisakuotajkn { get; set; }
        public int kuotajkn { get; set; }
        public int sisakuotanonjkn { get; set; }
        public int kuotanonjkn { get; set; }
        public string keterangan { get; set; }
        public string tanggaloperasi { get; set; }
        public string jenistindakan { get; set; }
        public int terlaksana { get; set; }
        public string nopeserta { get; set; }
        public long lastupdate { get; set; }
    }
}
