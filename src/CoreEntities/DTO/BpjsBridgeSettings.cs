namespace CoreEntities.DTO
{
    public class BpjsBridgeSettings
    {
        /// <summary>Read the credentials from BPJS_ID_Develop (the sandbox's) instead of BPJS_ID.</summary>
        public bool IsSandbox { get; set; }
    }
}
