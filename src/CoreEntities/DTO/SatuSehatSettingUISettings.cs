namespace CoreEntities.DTO
{
    public class SatuSehatSettingUISettings
    {
        /// <summary>True for the hospital schema, false for the clinic schema.</summary>
        public bool IsRumahSakit { get; set; }

        /// <summary>Name of the application, written before each SatuSehat log line.</summary>
        public string LoginAppName { get; set; }
    }
}
