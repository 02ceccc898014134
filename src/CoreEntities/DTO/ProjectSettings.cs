/*
 * Application settings: logo file name, login app name, address, telephone and the upload folder
 * for berkas.
 */
namespace CoreEntities.DTO
{
    public class ProjectSettings
    {
        public string LogoName { get; set; }
        public string LoginAppName { get; set; }
        public string Address { get; set; }
        public string Telp { get; set; }
        public string BerkasUploadPath { get; set; }
    }
}
