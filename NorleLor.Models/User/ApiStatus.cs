/*
 * Wraps a single boolean status.
 */
namespace NorleLor.Models.User
{
    public class ApiStatus
    {
        public bool Status { get; set; }
    }
}
