/*
 * One request shape shared by several Mobile JKN calls: booking fields, a check-in time (waktu),
 * and a tanggalawal–tanggalakhir range. Dates are text. kodedokter and jeniskunjungan are int and
 * waktu is long, so an unset value reads as 0.
 */
namespace CoreEntities.DTO.MobielJkn
{
    /// <summary>A Mobile JKN request to the hospital (BPJS WS-RS field names).</summary>
    public class JknRequest
    {
        public string nomorkartu { get; set; }
        public string nik { get; set; }
        public string nohp { get; set; }
        public string kodepoli { get; set; }
        public string norm { get; set; }
        public string tanggalperiksa { get; set; }
        public int kodedokter { get; set; }
        public string jampraktek { get; set; }
        public int jeniskunjungan { get; set; }
        public string nomorreferensi { get; set; }
        public string keluhan { get; set; }
        public string kodebooking { get; set; }
        public string keterangan { get; set; }
        public long waktu { get; set; }
        public string tanggalawal { get; set; }
        public string tanggalakhir { get; set; }
        public string nopeserta { get; set; }
    }
}
