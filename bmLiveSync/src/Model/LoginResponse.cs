/*
 * Holds user details from a login response, such as name, location and account flags.
 */
namespace bmLiveSync.Model
{
    public class LoginResponse
    {
        public string LastLoginTimestamp { get; set; }

        public bool HasPassword { get; set; }

        public bool EmailConfirmed { get; set; }

        public string FullName { get; set; }

        public string Location { get; set; }

        public string UserName { get; set; }
    }
}
