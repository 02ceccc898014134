/*
 * FHIR CodeableConcept and Coding shapes whose lowercase property names follow the FHIR JSON
 * fields.
 */
namespace CoreEntities.DTO
{
    /// <summary>A FHIR CodeableConcept.</summary>
    public class CodeableConcept
    {
        public ICoding[] coding { get; set; }
        public string text { get; set; }
    }

    /// <summary>A FHIR Coding.</summary>
    public class ICoding
    {
        public string system { get; set; }
        public string code { get; set; }
        public string display { get; set; }
    }
}
