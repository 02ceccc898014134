/*
 * A new patient from Mobile JKN, kept entirely as strings with the lowercase field names,
 * including the birth date. The address parts come as kode/nama pairs for prop, dati2, kec and
 * kel, plus rt and rw.
 */
namespace CoreEntities.DTO.MobielJkn
{
    /// <summary>A new patient sent by Mobile JKN.</summary>
    public class JknPatienRequest
    {
        public string nomorkartu { get; set; }
        public string nik { get; set; }
        public string nomorkk { get; set; }
        public string nama { get; set; }
        public string jeniskelamin { get; set; }
        public string tanggallahir { get; set; }
        public string nohp { get; set; }
        public string alamat { get; set; }
        public string kodeprop { get; set; }
        public string namaprop { get; set; }
        public string kodedati2 { get; set; }
        public string namadati2 { get; set; }
        public string kodekec { get; set; }
        public string namakec { get; set; }
        public string kodekel { get; set; }
        public string namakel { get; set; }
        public string rw { get; set; }
        public string rt { get; set; }
    }
}
