namespace CoreEntities.DTO
{
    /// <summary>The anamnesa of a keluhan, with its composer's IHS number.</summary>
    public class AnamnesaForResume
    {
        public DateTime Tanggal { get; set; }
        public DateTime Waktu { get; set; }
        public string Subject { get; set; }
        public string Objective { get; set; }
        public string Compositionihs { get; set; }
    }
}
