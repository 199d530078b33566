/*
 * Holds user-interface strings as a two-level table: a culture name such as "en-US" maps to a
 * dictionary from string key to display text. The static constructor fills the table once and
 * registers only the en-US dictionary built by Geten_US; the other per-culture builders return
 * empty dictionaries and are not added. GetLanguageKey picks the current UI culture when the table
 * has it and otherwise "en-US", so its result names a registered culture as long as en-US stays in
 * the table. Message keys come in MSG_nnn and MSG_nnn_DESC pairs, matching ResultMessage, whose
 * Msg setter stores Msg plus "_DESC" as MsgDesc.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace BrivaLin.Translations
{
    /// <summary>
    /// All members are static. The static constructor runs before the first use of translations or
    /// GetLanguageKey, so the table is filled before any lookup made through this class.
    /// </summary>
    public class kpBridgeTranslation
    {
        /// <summary>
        /// The outer key is a culture name and the inner key a string key; both use the default
        /// case-sensitive comparer, so "Information" and "INFORMATION" are different keys. The
        /// field is public and writable, so code elsewhere can add cultures or replace the whole
        /// table after the static constructor has run.
        /// </summary>
        public static System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, string>> translations;
        /// <summary>
        /// Gets the language key currently used.
        /// </summary>
        /// <returns>Language key currently used.</returns>
        public static string GetLanguageKey()
        {
            // Starts empty and is always overwritten by one of the two branches below.
            string Lcode = String.Empty;

            // CurrentUICulture.Name is the calling thread's UI culture in language-region form,
            // such as "en-US" or "fr-FR", and "" for the invariant culture. The match is exact: a
            // UI culture of "en-GB" finds no entry, and no parent culture such as "en" is tried.
            if (translations.ContainsKey(CultureInfo.CurrentUICulture.Name))
            {
                // Only a culture already registered in translations is returned here, so a caller
                // indexing translations with this key finds a dictionary.
                Lcode = CultureInfo.CurrentUICulture.Name;                
            }
            else
            {
                // Fallback for every unregistered culture, including "" for the invariant culture.
                // For example, a fr-FR UI culture yields "en-US", because only en-US is added by
                // the static constructor. This relies on en-US still being present in
                // translations.
                Lcode = "en-US";                
            }

            // Nothing is cached: each call reads CurrentUICulture again, so a thread whose UI
            // culture has changed gets the new choice on its next call.
            return Lcode;
        }

        /// <summary>
        /// Runs once per application domain, before the first access to a static member, and the
        /// runtime makes concurrent first callers wait for it. If it throws, for example on a
        /// duplicate key in Geten_US, the type becomes unusable and every later access raises
        /// TypeInitializationException.
        /// </summary>
        static kpBridgeTranslation()

        {
            // A new table with no entries; only the Add calls that follow decide which cultures
            // GetLanguageKey can select.
            translations = new Dictionary<string, Dictionary<string, string>>();
            // Dictionary.Add throws ArgumentException on a repeated culture name, so each culture
            // can be added only once. Registering one of the empty builders below as it stands
            // would make GetLanguageKey return that culture while every string lookup in it
            // misses.
            translations.Add("en-US", Geten_US());
        }

        /// <summary>
        /// Builds the complete English table: labels and button captions, tooltips (keys ending in
        /// TIP), help document titles with their file names (the _DOC and _DOC_FNAME keys), and
        /// numbered messages. Each MSG_nnn title is normally followed by MSG_nnn_DESC detail text,
        /// which is the key a ResultMessage derives from Msg. MSG_062, MSG_063, MSG_068 and MSG_071
        /// to MSG_081 have no _DESC entry, so a description lookup for them finds no key. MSG_001,
        /// MSG_002, MSG_053 and MSG_058 map to empty strings. A new dictionary is built on every
        /// call.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, string> Geten_US()
        {
            // The collection initializer calls Add for each pair in order, so a key listed twice
            // throws ArgumentException inside the static constructor. "Information" is the only
            // mixed-case key and must be looked up in exactly that case. Escapes such as \n in
            // RESOLVENAMETIP and \" in MSG_044_DESC become a newline and a quotation mark in the
            // displayed text.
            return new System.Collections.Generic.Dictionary<string, string>()
	        {
		        {"TITLE","Keeper"},
                {"SUBTITLE","LDAP and Active Directory Interface"},
                {"LDAPCONN","LDAP Connection"},
                {"DOMAINNAME","Domain Name"},
                {"LDAPPORT","LDAP Port"},
                {"USERNAME","User Name"},
                {"TOKENLABEL","Bridge Access Identity"},
                {"APPLYCODE","Register"},
                {"APPLY","Apply"},
                {"PASSWORD","Password"},
                {"KEEPERACCT","NorraRa"},
                {"LDAPDNFILTER","LDAP DN and Filter"},
                {"KEEPERMETRICS","Keeper Metrics"},
                {"INVITEGROUP","Invited to Group"},
                {"ACCEPTGROUP","Accepted to Group"},
                {"DNPATH","Group DN Path"},
                {"USERFILTER","User Filter"},
                {"USERSAFFECT","Users Affected"},
                {"GROUPSAFFECT","Groups Affected"},
                {"OK","OK"},
                {"RESET","Reset"},
                {"YES","Yes"},
                {"NO","No"},
                {"CLOSE","Close"},
                {"ONLINE","Online"},        
                {"OFFLINE","Offline"},       
                {"LOGINERR", "Login Failed"},
                {"KPOFFLINE", "Unavailable"},
                {"STARTED","Started"},
                {"STOPPED","Stopped"},
                {"CODEREQ", "Identity Required"},
                {"SHOWLOG", "Show Log"},
                {"HIDELOG", "Hide Log"},
                {"LOGOUT","Log Out"},
                {"LOGIN", "Login"},
                {"LOGGEDIN", "Logged In"},
                {"LOGGEDOUT", "Logged Out"},
                {"NOTLOGGEDIN", "Not Logged In"},
                {"APPLYFILTER", "Apply Filter"},
                {"SAVE", "Save"},
                {"PUBLISH", "Publish"},
                {"CANCEL", "Cancel"},
                {"TESTCONN","Test Connection"},  
                {"QSTART_DOC","Quick Start"},
                {"QSTART_DOC_FNAME","QuickStart_en-US.rtf"},
                {"FILTERING_DOC","Custom User Filtering"},
                {"FILTERING_DOC_FNAME","CustomUserFiltering_en-US.rtf"},
                {"HELPTITLE","NorraRa Help"},
                {"HELPDOC_SELECT","Select Document"},
                {"GROUPSINPATH","Groups in DN Path"},
                {"USERSINPATH","Users in DN Path"},
                {"USERSINVITED","Users Invited to Keeper Group"},
                {"USERSACCEPTED","Users Accepted to Keeper Group"},
                {"Information","Information"},
	            {"OPTIONS","Options"},
                {"SERVICEOPTIONS","Service Options"},
                {"ACCOUNTOPTIONS","Keeper Account Options"},
                {"ACTIVE","Active"},         
                {"INVITED","Invited"},        
                {"DISABLED","Disabled"},
                {"LOCKED","Locked"},
                {"DELETEUSERCAPTION","Delete Keeper Account"},
                {"DISABLEACCOUNTCAPTION","Disable Keeper Account"},
                {"POLLINGINTERVALCAPTION","Publish Interval"},
                { "DEBUGEVENTLOGCAPTION","Debug Logging"},
                { "DELETEACCOUNTTIP","Removes a user's account"},
                { "DISABLEACCOUNTTIP","Prevents user account access"},
                { "POLLINGINTERVALTIP","Time between the start of each publish event"},
                { "POLLINGINTERVALVALUETIP","5 to 1440 minutes"},
                {"DEBUGEVENTLOGTIP","Logs all progress and errors"},
                {"VERSION","Version"},
                {"FOUND","found"},
                {"NAMELABEL","Name"},
                {"STATUSLABEL","Status"},
                {"SETTINGS","Settings"},
                {"SRVENDPOINT","Service Endpoint"},
                {"SRVENDPOINTTIP","Host name and port of the ZenviFen"},
                {"WAITFORSERVICETIP","Waiting for ZenviFen"},
                {"RESOLVENAME","Resolve Name"},
                {"SSL","SSL"},
                {"LOGINUSERNAME","Domain\\User Name"},
                {"LOCALSETTINGSLABEL","Local Settings:"},
                {"SAVEREQUIREDSTATE","Save Required"},
                {"UNKNOWNSTATE","Unknown"},
                {"USEGLOBALCATALOG","Use Global Catalog"},
                {"USEGLOBALCATALOGTIP","Required for cross domain object lookups"},
                {"RESOLVENAMETIP","Resolve Name will resolve a Security Group name\nto a DN Path when entered in the Group DN Path."},
                {"APPLYBUTTONTIP","Apply or reset the User Filter to the default filter."},
                {"GCPORTSTIP","Global Catalog requests will use port 3268 (Kerberos) or 3269 (SSL) as necessary for object lookups."},
                {"MSG_001",""},
                {"MSG_001_DESC",""},
                {"MSG_002",""},
                {"MSG_002_DESC",""},
                {"MSG_003","Cancel Changes?"},
                {"MSG_003_DESC","Select No to avoid losing all changes."},
                {"MSG_004","Starting Keeper Directory Service"},
                {"MSG_004_DESC","Keeper service is starting... please wait."},
                {"MSG_005","No response from server."},
                {"MSG_005_DESC","Server did not respond to login request."},
                {"MSG_006","Authorization Failed"},
                {"MSG_006_DESC","Check user name and password."},
                {"MSG_007","Failed to Find User."},
                {"MSG_007_DESC","Could not find Keeper Group user, please check Email and Password."},
                {"MSG_008","Server Failure."},
                {"MSG_008_DESC","Keeper server was not able to process the request."},
                {"MSG_009","Authorization Failed."},
                {"MSG_009_DESC","User was not authorized, check User Name and Password." },
                {"MSG_010","Unknown Authorization Error"},
                {"MSG_010_DESC","Keeper server was not able to process the request."},
                {"MSG_011","Failed to Find Group."},
                {"MSG_011_DESC","Unable to locate the group, check Keeper Admin Email."},
                {"MSG_012","User is not Group Admin."},
                {"MSG_012_DESC","Keeper Email and Password must be for a group administrator."},
                {"MSG_013","Bridge Access Identity required."},
                {"MSG_013_DESC","The Bridge Access Identity code can be created from the Keeper Admin Console."},
                {"MSG_014","Group DN Path Required"},
                {"MSG_014_DESC","Enter Group DN Path to generate the default filter."},
                {"MSG_015","LDAP Connection Settings are Required"},
                {"MSG_015_DESC","Enter LDAP Connection settings."},
                {"MSG_016","LDAP Bind Connection Test"},
                {"MSG_016_DESC","LDAP Bind connection successful."},
                {"MSG_017","LDAP Bind Connection Test"},
                {"MSG_017_DESC","LDAP Bind connection failed, check LDAP Connection settings."},
                {"MSG_018","Error getting Keeper Group users."},
                {"MSG_018_DESC","An error occurred while getting users from Keeper."},
                {"MSG_019","No Response from Server"},
                {"MSG_019_DESC","Keeper did not repond."},
                {"MSG_020","Form Has Pending Changes"},
                {"MSG_020_DESC","Save or Cancel changes before performing this action."},
                {"MSG_021","Changes Saved"},
                {"MSG_021_DESC","Service has been updated with pending changes."},
                {"MSG_022","Reset Filter?"},
                {"MSG_022_DESC","Select No to retain current filter."},
                {"MSG_023","Configuration Required"},
                {"MSG_023_DESC","Configure LDAP & Keeper Account settings."},
                {"MSG_024","Installing ZenviFen"},
                {"MSG_024_DESC","Please wait..."},
                {"MSG_025","ZenviFen"},
                {"MSG_025_DESC","Installation Successful"},
                {"MSG_026","Service Install Failed."},
                {"MSG_026_DESC","Application will close, verify admin rights."},
                {"MSG_027","Starting ZenviFen"},
                {"MSG_027_DESC","Please wait..."},
                {"MSG_028","ZenviFen"},
                {"MSG_028_DESC","Started Successfully, close open forms to reduce network traffic."},
                {"MSG_029","Service Start Failed"},
                {"MSG_029_DESC","Check event log for errors and verify admin rights."},
                {"MSG_030","Stopping ZenviFen"},
                {"MSG_030_DESC","Please wait..."},
                {"MSG_031","ZenviFen"},
                {"MSG_031_DESC","Stopped Successfully"},
                {"MSG_032","Service Stop Failed"},
                {"MSG_032_DESC","Check event log for errors and verify admin rights."},
                {"MSG_033","Decryption Error"},
                {"MSG_033_DESC","Error occurred during decryption."},
                {"MSG_034","Encryption Error"},
                {"MSG_034_DESC","Error occurred during encryption."},
                {"MSG_035","Directory Services Error"},
                {"MSG_035_DESC","An error occurred searching the Directory Service."},
                {"MSG_036","Registry Read Error"},
                {"MSG_036_DESC","An error occurred reading from the system Registry."},
                {"MSG_037","Registry Write Error"},
                {"MSG_037_DESC","An error occurred writing to the system Registry."},
                {"MSG_038","NorraRa Already Running"},
                {"MSG_038_DESC","Only one instance of the application can be run."},
                {"MSG_039","Publish Interval Error"},
                {"MSG_039_DESC","Publish Interval must be a numeric value between 5 and 1440."},
                {"MSG_040","The ZenviFen is not responding"},
                {"MSG_040_DESC","Cannot contact the ZenviFen."},
                {"MSG_041","Login Failed"},
                {"MSG_041_DESC","Check User Name, Password and Admin Security Group Membership."},
                {"MSG_042","Username and Password Required"},
                {"MSG_042_DESC","Enter a username and password to log in."},
                {"MSG_043","Restart Required"},
                {"MSG_043_DESC","Application will restart to read new settings."},
                {"MSG_044","Elevated Permissions Required"},
                {"MSG_044_DESC","To change settings run the application \"As Administrator\"."},
                {"MSG_045","Authorization Code Failed"},
                {"MSG_045_DESC","Invalid Authorization Code entered."},
                {"MSG_046","Filter does not contain DN path."},
                {"MSG_046_DESC","Reset to default filter using current DN Path?"},
                {"MSG_047","Group DN Path Error"},
                {"MSG_047_DESC","The DN path enetered does not point to a valid group."},
                {"MSG_048","Group Name Not Found"},
                {"MSG_048_DESC","Group name not found in Directory."},
                {"MSG_049","Enter Group Name"},
                {"MSG_049_DESC","Enter group name to lookup DN Path."},
                {"MSG_050","Lock all Keeper Group Admin Accounts?"},
                {"MSG_050_DESC","All Keeper Admins will be Locked, no Keper Admins have been returned by the filter."},
                {"MSG_051","Directory Services is Offline"},
                {"MSG_051_DESC","Enter valid LDAP Connection Settings and Save to connect to Directory Service."},
                {"MSG_052","Save Settings Before Publishing"},
                {"MSG_052_DESC","Save pending settings before publishing settings to service."},
                {"MSG_053",""},
                {"MSG_053_DESC",""},
                {"MSG_054","Reload Published Settings?"},
                {"MSG_054_DESC","Select Yes to discard local edits and restore published settings."},
                {"MSG_055","Communication to ZenviFen Failed"},
                {"MSG_055_DESC","Check ZenviFen status on the service host."},
                {"MSG_056","Local Settings Applied"},
                {"MSG_056_DESC","Use Publish to commit settings to service."},
                {"MSG_057","Windows Domain Login Format Required"},
                {"MSG_057_DESC","User Name must be in Domain\\UserName format."},
                {"MSG_058",""},
                {"MSG_058_DESC",""},
                {"MSG_059","ZenviFen Stopped"},
                {"MSG_059_DESC","The ZenviFen stopped.  The application will now close.  Restart Application after service has started again."},
                {"MSG_060","LDAP Bind Connection Test"},
                {"MSG_060_DESC","LDAP Bind connection failed, unable to find Global Catalog."},
                {"MSG_061","Publish in Progress"},
                {"MSG_061_DESC","Select OK to let the current Publish action complete."},
                {"MSG_062","Login to NorraRa Failed"},
                {"MSG_063","Failed Getting Bridge Seats"},
                {"MSG_064","A Bridge Seat Must be Selected"},
                {"MSG_064_DESC","If no Bridge Seats are listed, create one in the Keeper Admin Console."},
                {"MSG_065","Domain Lookup Failed"},
                {"MSG_065_DESC","A unknown error occurred accessing a domain or domains. Check LDAP Connection Settings and that all domains are responding.  Do not Save changes until the problem has been resolved."},
                {"MSG_066","Error Querying Directory"},
                {"MSG_066_DESC","A problem occurred while searching for objects. Check your settings and try again."},
                {"MSG_067","No Bridges Found"},
                {"MSG_067_DESC","At least one Bridge should be created in Pending or Active status.  Check that at least one Bridge has been set up in the Admin Console and that permissions have been assigned to the user to manage the Bridge Node."},
                {"MSG_068","Bridge Registration Failed"},
                {"MSG_069","Publish Data?"},
                {"MSG_069_DESC","Be sure to Preview filter changes before publishing. Publishing data to Keeper could take several minutes.  Select Yes to Publish data."},
                {"MSG_070", "Nothing to Reset" },
                {"MSG_070_DESC", "Settings are currently the same as the settings saved." },
                {"MSG_071", "Bridge Registration Not Stored" },
                {"MSG_072", "Service Settings Not Stored" },
                {"MSG_073", "Bridge License Invalid" },
                {"MSG_074", "One or more filters are blank, proceed?" },
                {"MSG_075", "Please enter the code sent via text message." },
                {"MSG_076", "Please enter the code in your Google Authenticator app." },
                {"MSG_077", "Your code was sent via email." },
                {"MSG_078", "Your code was invalid." },
                {"MSG_079", "Please enter your code." },
                {"MSG_080", "Unable to determine registered admin." },
                {"MSG_081", "Error Requesting User Privileges."},
                {"MSG_082","Insufficent Privileges to Manage Teams"},
                {"MSG_082_DESC","Check the permissions for this user on the Registered Bridge Node."},
                {"MSG_083","Login Required for Team Approval"},
                {"MSG_083_DESC","Team approvals are performed by the Bridge Administrator.  Use the Admin Login button on the Connections Tab to enter the Administrator Credential.\n\nNote that the logged in Administrator will be added to any team in Keeper which they approve."},
                {"MSG_084","Disable Automated Team Approvals?"},
                {"MSG_084_DESC","Disabling this Automated Team Approval will remove the Bridge Admin from any team in Keeper which they approved, but are not a member of in Directory."},
                {"MSG_085","Domain Offline"},
                {"MSG_085_DESC","The domain is a member of the forest but cannot be contacted.  Resolve the issue with the domain before trying to configure the domain."},
                {"MSG_086","Stay LoggedIn is Restricted"},
                {"MSG_086_DESC","\"Stay Logged In\" feature is restricted by Keeper Administrator. Make sure \"Disable Stay Logged In\" enterprise enforcement is not applied to this account."}
            };
        }                

        /// <summary>
        /// Returns a new, empty table for en-GB, since its initializer lists no pairs. Because the
        /// static constructor adds only en-US, a UI culture of en-GB still resolves to en-US in
        /// GetLanguageKey.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, string> Geten_GB()
        {
            return new System.Collections.Generic.Dictionary<string, string>()
	        {	                
	        };
        }

        /// <summary>
        /// Same shape as the other culture builders: the initializer is empty, so the result has
        /// Count 0 and any key lookup in it misses.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, string> Getja_JP()
        {
            return new System.Collections.Generic.Dictionary<string, string>()
	        {	                
	        };
        }

        /// <summary>
        /// zh-CN, zh-TW and zh-HK each get their own builder, because GetLanguageKey matches
        /// culture names exactly and does not fold regional variants together; each returns an
        /// empty dictionary.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, string> Getzh_CN()
        {
            return new System.Collections.Generic.Dictionary<string, string>()
	        {	                
	        };
        }

        private static System.Collections.Generic.Dictionary<string, string> Getzh_TW()
        {
            return new System.Collections.Generic.Dictionary<string, string>()
	        {	                
	        };
        }

        private static System.Collections.Generic.Dictionary<string, string> Getzh_HK()
        {
            return new System.Collections.Generic.Dictionary<string, string>()
	        {	                
	        };
        }

        private static System.Collections.Generic.Dictionary<string, string> Getes_ES()
        {
            return new System.Collections.Generic.Dictionary<string, string>()
	        {	                
	        };
        }

        private static System.Collections.Generic.Dictionary<string, string> Getru_RU()
        {
            return new System.Collections.Generic.Dictionary<string, string>()
	        {	                
	        };
        }

        /// <summary>
        /// pt-BR here and pt-PT further down are distinct culture names, so each would be chosen by
        /// GetLanguageKey only if registered under its own name.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, string> Getpt_BR()
        {
            return new System.Collections.Generic.Dictionary<string, string>()
	        {	                
	        };
        }

        private static System.Collections.Generic.Dictionary<string, string> Getpl_PL()
        {
            return new System.Collections.Generic.Dictionary<string, string>()
	        {	                
	        };
        }

        private static System.Collections.Generic.Dictionary<string, string> Getko_KR()
        {
            return new System.Collections.Generic.Dictionary<string, string>()
	        {	                
	        };
        }

        /// <summary>
        /// Empty like its neighbours; a fr-FR UI culture therefore resolves to en-US text through
        /// GetLanguageKey.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, string> Getfr_FR()
        {
            return new System.Collections.Generic.Dictionary<string, string>()
	        {	                
	        };
        }

        private static System.Collections.Generic.Dictionary<string, string> Getit_IT()
        {
            return new System.Collections.Generic.Dictionary<string, string>()
	        {	                
	        };
        }

        private static System.Collections.Generic.Dictionary<string, string> Getde_DE()
        {
            return new System.Collections.Generic.Dictionary<string, string>()
	        {	                
	        };
        }

        private static System.Collections.Generic.Dictionary<string, string> Getel_GR()
        {
            return new System.Collections.Generic.Dictionary<string, string>()
	        {	                
	        };
        }

        /// <summary>
        /// Last of the per-culture builders. Like the others it returns an empty dictionary, so
        /// every key present in Geten_US is missing from it.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, string> Getpt_PT()
        {
            return new System.Collections.Generic.Dictionary<string, string>()
	        {	                
	        };
        }
    }
}
