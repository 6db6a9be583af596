/*
 * Holds a user's string id and user name.
 */
namespace NorleLor.Models.User
{
    public class UserDetails
    {
        public string UserId { get; set; }
        public string UserName { get; set; }
    }
}
