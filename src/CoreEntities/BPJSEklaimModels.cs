namespace CoreEntities
{
    /// <summary>The E-Klaim claim models.</summary>
    public static class BPJSEklaimModels
    {
        /// <summary>The "berkas lengkap" statement of a claim: the SEP stored for the case, its dates, doctor and the approved INA-CBG tariff.</summary>
        public class LaporanKlaimIndkes
        {
            public PasienSep pasienSEP { get; set; }
            public string namaRS { get; set; }
            public string DiagnosaAwal { get; set; }
            public decimal TarifINACBGDisetujui { get; set; }
            public DateTime TanggalMasuk { get; set; }
            public DateTime TanggalPulang { get; set; }
            public string NamaDokter { get; set; }
            public string DokterDPJP { get; set; }
            public string namaDokterDPJP { get; set; }
        }

        public class PasienSep
        {
            /// <summary>VClaim's answer to the SEP insert.</summary>
            public ProsesSep jsProsesSep { get; set; }
            public BiodataPesertaSep biodataPesertaSep { get; set; }
        }

        public class ProsesSep
        {
            public string respon { get; set; }
            public SepResponse response { get; set; }
        }

        public class SepResponse
        {
            public string noSep { get; set; }
        }

        public class BiodataPesertaSep
        {
            /// <summary>The participant as the SEP holds it.</summary>
            public JsSep jsSep { get; set; }
        }

        public class JsSep
        {
            public string nama { get; set; }
            public string tglLahir { get; set; }
            public string noKartu { get; set; }
        }
    }
}
