/*
 * An ICD-9 entry with its code, alias and description text.
 */
namespace CoreEntities.Model
{
    public class Icd9
    {
        public string IcdCode { get; set; }
        public string Alias { get; set; }
        public string Descrption { get; set; }
    }
}
