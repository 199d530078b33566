/*
 * LDAP server host, port, SSL (on unless cleared), global catalog flag and certificate issue
 * level.
 */
namespace BrivaLin.Data
{
    public class LdapConnectionParameters
    {
        public bool IsOpenLdap { get; set; }
        public string Host { get; set; }
        public ushort Port { get; set; }
        public bool UseSsl { get; set; } = true;
        public bool UseGc { get; set; }
        public int CertificateIssueLevel { get; set; }
    }
}
