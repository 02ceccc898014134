namespace CoreEntities.Tool
{
    /// <summary>The kind of record a resume-medis send is about.</summary>
    public enum Kategori
    {
        Anamnesis,
        Diagnosis,
        Utama
    }
}
