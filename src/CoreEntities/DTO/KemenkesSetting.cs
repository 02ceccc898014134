namespace CoreEntities.DTO
{
    /// <summary>Where the Ministry of Health (Kemenkes) claim forms are kept: their PDF templates under {assets}pdf/.</summary>
    public class KemenkesSetting
    {
        public FolderKemenkes folderKemenkes { get; set; }
    }

    public class FolderKemenkes
    {
        /// <summary>The assets folder, ending in "/".</summary>
        public string assets { get; set; }
    }
}
