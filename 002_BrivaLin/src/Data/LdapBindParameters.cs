/*
 * Bind credentials for an LDAP directory, with an OpenLDAP flag.
 */
namespace BrivaLin.Data
{
    public class LdapBindParameters
    {
        public bool IsOpenLdap { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
    }
}
