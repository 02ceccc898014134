/*
 * A queue booking row. TanggalPeriksa, isBatal and WaktuCheckIn are nullable so that null columns
 * load as null. AngkaAntrean is the numeric queue position, and NomorAntrean is its text form.
 */
namespace CoreEntities.DTO.MobielJkn
{
    /// <summary>A queue booking (table BPJS_Antrian).</summary>
    public class BpjsAntrian
    {
        public string kodebooking { get; set; }
        public string NomorKartu { get; set; }
        public string NoRM { get; set; }
        public string KodePoli { get; set; }
        public DateTime? TanggalPeriksa { get; set; }
        public string KodeDokter { get; set; }
        public string JamPraktek { get; set; }
        public int AngkaAntrean { get; set; }
        public string NomorAntrean { get; set; }
        public bool? isBatal { get; set; }
        public long? WaktuCheckIn { get; set; }
    }
}
