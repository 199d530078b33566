// Stand-in for the AntiXSS library (Microsoft.Security.Application), which no registry serves here.
// It holds only the member the project calls: LDAP filter value escaping per RFC 4515.
using System.Text;

namespace Microsoft.Security.Application
{
    public static class Encoder
    {
        public static string LdapFilterEncode(string input)
        {
            if (input == null)
                return null;
            var sb = new StringBuilder(input.Length);
            foreach (var b in Encoding.UTF8.GetBytes(input))
            {
                if (b == '*' || b == '(' || b == ')' || b == '\\' || b == 0 || b >= 0x80)
                    sb.Append('\\').Append(b.ToString("x2"));
                else
                    sb.Append((char)b);
            }
            return sb.ToString();
        }
    }
}
