/*
 * Master-password step with the username fixed from the earlier login; the password starts empty,
 * so Next stays disabled until something is typed.
 */
namespace GarleRio.Login
{
    public class EnterMasterPasswordStep : BaseUsernameAndPasswordStep
    {
        public EnterMasterPasswordStep(string username)
        {
            this.Username = username;
            this.Password = "";
            this.IsUsernameReadOnly = true;
            this.UsernameTitle = "Keeper Admin Email";
            this.CredentialsHeader = "Enter Master Password";
        }

        public override bool CanGoNext()
        {
            return !string.IsNullOrEmpty(this.Password);
        }
    }
}
