/*
 * Holds the condition id, KFA code and display, status code and message that a SatuSehat post
 * returns.
 */
namespace CoreEntities.DTO
{
    /// <summary>What SatuSehat answered to a posted resource.</summary>
    public class SatuSehatResourceResponse
    {
        public string ConditionId { get; set; }
        public string KfaIdentificationCode { get; set; }
        public string KfaDisplay { get; set; }
        public string StatusCode { get; set; }
        public string ResponseMessage { get; set; }
    }
}
