namespace CoreEntities.DTO
{
    public class SatuSehatSettingUISettings
    {
        /// <summary>True for the hospital schema, false for the clinic schema.</summary>
        public bool IsRumahSakit { get; set; }
    }
}
