/*
 * Plain data carrier for a user's identifier, full name, email, username and auth code.
 */
namespace Caldarix.MathEditor.Entities
{
    public class UserDTO
    {
        public string Id { get; set; }
        public string FullName { get; set; }
        public string Email { get; set; }
        public string UserName { get; set; }
        public string AuthCode { get; set; }
    }
}
