namespace CoreEntities.DTO
{
    public class SatuSehatSettings
    {
        /// <summary>Base URL of the SatuSehat OAuth2 token endpoint.</summary>
        public string AuthUrl { get; set; }

        /// <summary>Base URL of the SatuSehat FHIR server (identifier systems and references).</summary>
        public string BaseUrlFhir { get; set; }
    }
}
