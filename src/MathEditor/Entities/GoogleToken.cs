/*
 * Token response shape whose snake_case property names match the OAuth 2.0 token response fields
 * for direct JSON mapping.
 */
namespace Caldarix.MathEditor.Entities
{
    public class GoogleToken
    {
        public string access_token { get; set; }

        public int expires_in { get; set; }

        public string scope { get; set; }

        public string token_type { get; set; }

        public string id_token { get; set; }
    }
}
