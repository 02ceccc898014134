namespace CoreEntities.Tool
{
    public static class Helper
    {
    }
}
