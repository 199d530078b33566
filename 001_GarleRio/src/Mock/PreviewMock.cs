/*
 * Builds a fixed, in-memory sample model for design previews, holding lists of roles, users,
 * teams, totals, directory attributes and a small tree. The constructor fills every list first. It
 * then sets the selection indexes and builds three header objects from icon resources on the
 * running application. The header text reads the list counts, so the headers must be built after
 * the lists are filled. After construction, only the two selection indexes can be changed from
 * outside; the lists themselves stay mutable.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Shapes;
using GarleRio.Preview;
using GarleRio.ViewModel;
using BrivaLin;
using BrivaLin.Data;

namespace GarleRio.Mock
{
    public class PreviewMock
    {
        public List<KSRole> Roles { get; } = new List<KSRole>();
        public List<KSUser> Users { get; } = new List<KSUser>();
        public List<KSTeam> Teams { get; } = new List<KSTeam>();
        /// <summary>
        /// Totals carry literal counts that are not tied to the list sizes: the Roles total says 37
        /// while Roles holds two entries.
        /// </summary>
        public List<Total> Totals { get; } = new List<Total>();
        public List<LdapAttribute> Attributes { get; } = new List<LdapAttribute>();
        public List<TreeNode> Nodes { get; } = new List<TreeNode>();

        /// <summary>
        /// Mock Data Model for putting together new design/layout
        /// </summary>
        public PreviewMock()
        {
            // One root with two children; the children are created without a Children list of
            // their own.
            Nodes.Add(new TreeNode{Name = "RootNode", Children = new List<TreeNode>{ new TreeNode { Name = "Child 1"}, new TreeNode { Name = "Child 2"} } });

            Totals.Add(new Total { Name = "Nodes", Count = 8 });
            Totals.Add(new Total { Name = "Roles", Count = 37 });
            Totals.Add(new Total { Name = "Teams", Count = 3 });
            Totals.Add(new Total { Name = "Users", Count = 320 });
            Attributes.Add(new LdapAttribute { Attribute = "distinguishedName", Value = "OU=EDH,DC=corp,DC=example" });
            // Attribute values are stored as ready-made display strings and are never parsed.
            Attributes.Add(new LdapAttribute { Attribute = "dSCorePropagationData", Value = "5/21/2019 3:11:49 PM, 5/21/2019 3:11:41 PM, 5/21/2019 3:11:41 PM, 1/1/1601 12:00:00 AM" });
            Attributes.Add(new LdapAttribute { Attribute = "instanceType", Value = "4" });
            Attributes.Add(new LdapAttribute { Attribute = "name", Value = "EDH" });
            Attributes.Add(new LdapAttribute { Attribute = "nTSecurityDescriptor", Value = "System.__ComObject" });
            Attributes.Add(new LdapAttribute { Attribute = "objectCategory", Value = "CN=Organizational-Unit,CN=Schema,CN=Configuration,DC=corp,DC=example" });
            Attributes.Add(new LdapAttribute { Attribute = "objectGUID", Value = "846695ed-2514-4dca-aaf9-918d46cbe043" });
            Attributes.Add(new LdapAttribute { Attribute = "whenChanged", Value = "5/21/2019 3:11:49 PM" });
            Roles.Add(new KSRole { Name = "Office Manager" });
            Roles.Add(new KSRole { Name = "Support Managers" });
            Users.Add(new KSUser { Firstname = "Alex", Lastname = "Sample" });
            Users.Add(new KSUser { Firstname = "Jordan", Lastname = "Example" });

            Teams.Add(new KSTeam { Name = "Team 1"});
            Teams.Add(new KSTeam { Name = "Team 2"});
            Teams.Add(new KSTeam { Name = "Team 3"});
            Teams.Add(new KSTeam { Name = "Team 4"});
            Teams.Add(new KSTeam { Name = "Team 5"});
            Teams.Add(new KSTeam { Name = "Team 6"});
            Teams.Add(new KSTeam { Name = "Team 7"});
            Teams.Add(new KSTeam { Name = "Team 8"});
            Teams.Add(new KSTeam { Name = "Team 9"});
            Teams.Add(new KSTeam { Name = "Team 10"});
            Teams.Add(new KSTeam { Name = "Team 11"});
            Teams.Add(new KSTeam { Name = "Team 12"});

            // Index 1 selects the second role, "Support Managers", and index 0 the first user;
            // this holds only while the lists keep at least two roles and one user.
            SelectedRoleIndex = 1;
            SelectedUserIndex = 0;
            // Application.Current must exist or this throws; TryFindResource returns null for a
            // missing key, and "as Path" yields null for a non-Path resource, so Path may be null.
            // Text is built from the count: two roles give "2 Roles".
            RolesHeader = new PathAndText { Path = Application.Current.TryFindResource("roles-icon") as Path, Text = $"{Roles.Count} Roles" };
            UsersHeader = new PathAndText { Path = Application.Current.TryFindResource("users-icon") as Path, Text = $"{Users.Count} Users" };
            // Unlike the other two headers, the Teams header shows no count.
            TeamsHeader = new PathAndText { Path = Application.Current.TryFindResource("teams-icon") as Path, Text = $"Teams" };
        }

        public int SelectedRoleIndex { get; set; }
        public int SelectedUserIndex { get; set; }

        /// <summary>
        /// Get-only, so each header is set once in the constructor and never replaced.
        /// </summary>
        public PathAndText RolesHeader { get; }
        public PathAndText UsersHeader { get; }
        public PathAndText TeamsHeader { get; }
    }
}
