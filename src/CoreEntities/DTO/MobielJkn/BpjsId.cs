namespace CoreEntities.DTO.MobielJkn
{
    /// <summary>The Mobile JKN login of the hospital's web service (table BPJS_ID).</summary>
    public class BpjsId
    {
        public string XUsername { get; set; }
        public string XPassword { get; set; }
    }
}
