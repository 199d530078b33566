/*
 * Common fields for steps that ask for a username and a password. Subclasses set the labels, the
 * header and the read-only flag in their constructors, and each decides when Next is allowed.
 */
using GarleRio.Controls;

namespace GarleRio.Login
{
    public abstract class BaseUsernameAndPasswordStep : ILoginStep, IPassword
    {
        public bool IsUsernameReadOnly { get; protected set; }

        public string UsernameTitle { get; protected set; } = "Username";

        public string PasswordTitle { get; protected set; } = "Password";

        public string Username { get; set; }

        public string Password { get; set; }

        public string CredentialsHeader { get; set; }

        public abstract bool CanGoNext();

    }
}
