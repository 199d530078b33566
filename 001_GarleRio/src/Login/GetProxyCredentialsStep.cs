/*
 * Collects credentials for the proxy URL and authentication methods handed over by proxy
 * detection. Both fields stay editable, and both must be non-empty before Next is allowed.
 */
using System;

namespace GarleRio.Login
{
    public class GetProxyCredentialsStep : BaseUsernameAndPasswordStep
    {
        public GetProxyCredentialsStep(Uri proxyUrl, string[] proxyMethods)
        {
            this.ProxyUrl = proxyUrl;
            this.ProxyMethods = proxyMethods;
            this.IsUsernameReadOnly = false;
            this.UsernameTitle = "Proxy Username";
            this.PasswordTitle = "Proxy Password";
            this.CredentialsHeader = "Proxy Credentials";
        }

        public Uri ProxyUrl { get; }

        public string[] ProxyMethods { get; }

        public override bool CanGoNext()
        {
            return !string.IsNullOrEmpty(this.Username) && !string.IsNullOrEmpty(this.Password);
        }
    }
}
