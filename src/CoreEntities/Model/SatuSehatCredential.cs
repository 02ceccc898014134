/*
 * SatuSehat connection data for one organization: client key and secret, base and auth URLs and
 * the environment. It also holds the organization's coordinates, postal code, address line, city
 * and country, with province, city, district and village codes. ICurlService.GetAccessToken takes
 * this object to obtain a token.
 */
namespace CoreEntities.Model
{
    public class SatuSehatCredential
    {
        public int Id { get; set; }
        public string OrganizationId { get; set; }
        public string ClientKey { get; set; }
        public string ClientSecret { get; set; }
        public string BaseUrl { get; set; }
        public string AuthUrl { get; set; }
        public string Environment { get; set; }
        public string Latitude { get; set; }
        public string Longitude { get; set; }
        public string PostalCode { get; set; }
        public string AddressLine { get; set; }
        public string City { get; set; }
        public string ProvincyCode { get; set; }
        public string CityCode { get; set; }
        public string DistrictCode { get; set; }
        public string VillageCode { get; set; }
        public string Country { get; set; }
    }
}
