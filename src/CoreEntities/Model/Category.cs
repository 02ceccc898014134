namespace CoreEntities.Model
{
    public class Category
    {
        public string SatuSehatLocationId { get; set; }
    }
}
