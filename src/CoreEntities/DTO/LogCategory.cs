namespace CoreEntities.DTO
{
    /// <summary>The prefix of a log message.</summary>
    public enum LogCategory
    {
        Processing
    }
}
