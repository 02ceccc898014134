/*
 * Wraps a Sertisign reply whose Data is a list of untyped objects.
 */
namespace CoreEntities.DTO.Sertisign
{
    public class SertisignApiResponse
    {
        public List<object> Data { get; set; }
    }
}
