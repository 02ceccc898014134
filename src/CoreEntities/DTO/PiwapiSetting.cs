/*
 * Connection settings for Piwapi: endpoint URL, account id and API secret.
 */
namespace CoreEntities.DTO
{
    public class PiwapiSetting
    {
        public string Url { get; set; }
        public string AccountId { get; set; }
        public string ApiSecret { get; set; }
    }
}
