/*
 * The FHIR Encounter tree sent to SatuSehat, with lowercase property names matching the FHIR JSON.
 * Location and Extension are recursive. A Location entry holds an inner Location carrying
 * reference and display, next to its period and extensions, and an Extension can nest further
 * extensions. Within this namespace, the class named Type takes precedence over System.Type, so a
 * plain Type here means this class.
 */
namespace CoreEntities.DTO
{
    /// <summary>The FHIR Encounter body sent to SatuSehat, and its parts.</summary>
    public class EncounterRequest
    {
        public string resourceType { get; set; }
        public List<Identifier> identifier { get; set; }
        public string status { get; set; }
        /// <summary>
        /// The @ lets the property be called class, which is a C# keyword.
        /// </summary>
        public Class @class { get; set; }
        public Subject subject { get; set; }
        public List<Participant> participant { get; set; }
        public Period period { get; set; }
        public List<Location> location { get; set; }
        public List<StatusHistory> statusHistory { get; set; }
        public ServiceProvider serviceProvider { get; set; }
    }

    public class Identifier
    {
        public string system { get; set; }
        public string value { get; set; }
    }

    public class Class
    {
        public string system { get; set; }
        public string code { get; set; }
        public string display { get; set; }
    }

    public class Coding
    {
        public string system { get; set; }
        public string code { get; set; }
        public string display { get; set; }
    }

    public class Subject
    {
        public string reference { get; set; }
        public string display { get; set; }
    }

    public class Individual
    {
        public string reference { get; set; }
        public string display { get; set; }
    }

    public class ServiceProvider
    {
        public string reference { get; set; }
    }

    public class Participant
    {
        /// <summary>
        /// List&lt;Type&gt; is a list of the Type class defined below, each holding its codings.
        /// </summary>
        public List<Type> type { get; set; }
        public Individual individual { get; set; }
    }

    public class Type
    {
        public List<Coding> coding { get; set; }
    }

    /// <summary>
    /// Only start is present, so no period built from this class carries an end.
    /// </summary>
    public class Period
    {
        public string start { get; set; }
    }

    public class Location
    {
        /// <summary>
        /// This inner Location holds the reference and display; the outer one adds period and
        /// extensions.
        /// </summary>
        public Location location { get; set; }
        public Period period { get; set; }
        public List<Extension> extension { get; set; }
        public string reference { get; set; }
        public string display { get; set; }
    }

    public class Extension
    {
        public string url { get; set; }
        /// <summary>
        /// Nested extensions reuse this same class.
        /// </summary>
        public List<Extension> extension { get; set; }
        public ValueCodeableConcept valueCodeableConcept { get; set; }
    }

    public class ValueCodeableConcept
    {
        public List<Coding> coding { get; set; }
    }

    public class StatusHistory
    {
        public string status { get; set; }
        public Period period { get; set; }
    }
}
