namespace CoreEntities.DTO
{
    public class SatuSehatSettings
    {
        /// <summary>Base URL of the SatuSehat OAuth2 token endpoint.</summary>
        public string AuthUrl { get; set; }
    }
}
