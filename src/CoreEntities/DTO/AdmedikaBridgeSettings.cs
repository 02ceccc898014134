/*
 * Settings holding two URLs and a security word.
 */
namespace CoreEntities.DTO
{
    public class AdmedikaBridgeSettings
    {
        public string Url { get; set; }
        public string UrlWithCustomerHost { get; set; }
        public string SecurityWord { get; set; }
    }
}
