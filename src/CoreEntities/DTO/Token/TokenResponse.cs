/*
 * OAuth2 token reply: the access token and its lifetime in seconds.
 */
namespace CoreEntities.DTO.Token
{
    public class TokenResponse
    {
        public string AccessToken { get; set; }
        public int ExpiresIn { get; set; }
    }
}
