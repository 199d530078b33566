/*
 * Login step that holds the typed username and an SSO alternate-login flag, and allows moving on
 * once a username is entered.
 */
namespace GarleRio.Login
{
    public class UsernameLoginStep : ILoginStep
    {
        public string Username { get; set; }
        public bool SsoAlternateLogin { get; set; }

        public bool CanGoNext()
        {
            // Only null or empty blocks the step; a whitespace-only username passes.
            return !string.IsNullOrEmpty(Username);
        }
    }
}
