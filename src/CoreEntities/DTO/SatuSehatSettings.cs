namespace CoreEntities.DTO
{
    public class SatuSehatSettings
    {
    }
}
