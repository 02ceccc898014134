/*
 * Pairs an activity class with its SatuSehat location id for room lookups.
 */
namespace CoreEntities.Model
{
    public class Category
    {
        public string ActivityClass { get; set; }
        public string SatuSehatLocationId { get; set; }
    }
}
