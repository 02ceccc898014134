namespace CoreEntities.Model
{
    public class SatuSehatLog
    {
        public string SatuSehatId { get; set; }
    }
}
