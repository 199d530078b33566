/*
 * Pairs a numeric level with a display label and offers a fixed list of three choices, levels 0,
 * 10 and 100, which LoginViewModel exposes for selection.
 */
using System.Collections.Generic;

namespace GarleRio.Controls
{
    public class CertificateIssueItem
    {
        public int Level { get; set; }
        public string Description { get; set; }

        public static readonly IEnumerable<CertificateIssueItem> CertificateIssuesToIgnore = new[]
        {
            new CertificateIssueItem {Level = 0, Description = "None"},
            new CertificateIssueItem {Level = 10, Description = "Certificate Revocation List"},
            new CertificateIssueItem {Level = 100, Description = "All"}
        };
    }
}
