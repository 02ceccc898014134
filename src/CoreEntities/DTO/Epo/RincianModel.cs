namespace CoreEntities.DTO.Epo
{
    /// <summary>A line of a purchase order (umum or farmasi), as EpoService pages them.</summary>
    public class RincianModel
    {
        public string NoPO { get; set; }
        public string KodeProduk { get; set; }
        public decimal? Harga { get; set; }
        public decimal? Diskon { get; set; }
        public decimal? Quantity { get; set; }
        public string Satuan { get; set; }
        public string Description { get; set; }
        public string stock { get; set; }
        public string Ket { get; set; }
    }
}
