namespace CoreEntities.DTO
{
    /// <summary>A SatuSehat answer; <see cref="issue"/> is set on an OperationOutcome.</summary>
    public class GeneralResponse
    {
        public object issue { get; set; }
    }
}
