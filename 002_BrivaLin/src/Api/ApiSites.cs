/*
 * Picks one target environment for the whole process and derives every host name and URL from it.
 * The singleton reads the bridge config once, on first access of Instance. The static constructor
 * pins outgoing web requests to TLS 1.2 before any URL is handed out.
 */
using System;
using System.Net;

namespace BrivaLin.Api {

    public enum Env {
        PROD,
        QA,
        DEV
    }

    public class ApiSites {

        /// <summary>
        /// Lazy&lt;T&gt; defaults to thread-safe initialization, so the config is read once even
        /// under concurrent first access. Later config edits are not seen until the process
        /// restarts.
        /// </summary>
        static readonly System.Lazy<ApiSites> _apiSites = new(() => { return new ApiSites(ResolveKeeperEnvironment()); });

        static ApiSites() {
            // This assignment replaces the process-wide protocol set rather than adding to it, so
            // it affects every ServicePointManager-based request in the process.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        }

        private ApiSites(Env environment) {
            Env = environment;
        }

        private static Env ResolveKeeperEnvironment() {
            var env = BridgeConfig.GetBridgeConfig()?.Environment;
            // A missing config or empty value falls back to PROD. The value is lowered first, so
            // "Dev" resolves to DEV, and an unknown value such as "staging" also resolves to PROD.
            if (string.IsNullOrEmpty(env)) env = "PROD";
            env = env.ToLower();

            switch (env) {
                case "dev":
                    return Env.DEV;
                case "qa":
                    return Env.QA;
                case "prod":
                    return Env.PROD;
                default:
                    return Env.PROD;
            }
        }
        
        public static ApiSites Instance => _apiSites.Value;

        /// <summary>
        /// Env has a public setter, so changing it at runtime redirects every host and URL derived
        /// afterwards.
        /// </summary>
        public Env Env { get; set; }

        /// <summary>
        /// Only the leading label is compared, ignoring case: in QA, "QA.anything" passes, while a
        /// production host name fails.
        /// </summary>
        public bool IsServerValid(string hostName)
        {
            if (string.IsNullOrEmpty(hostName)) return false;
            switch (Env)
            {
                case Env.DEV:
                    return hostName.StartsWith("dev.", StringComparison.InvariantCultureIgnoreCase);
                case Env.QA:
                    return hostName.StartsWith("qa.", StringComparison.InvariantCultureIgnoreCase);
                case Env.PROD:
                    return hostName.StartsWith("keepersecurity.", StringComparison.InvariantCultureIgnoreCase);
                default:
                    return false;
            }
        }

        public string EnvName {
            get {
                switch (Env) {
                    case Env.DEV:
                        return "DEV";
                    case Env.QA:
                        return "QA";
                    // PROD has no name and gives an empty string.
                    default:
                        return "";
                }
            }
        }

        public string DefaultHost {
            get {
                var prefix = "";
                switch (Env) {
                    case Env.DEV:
                        prefix = "dev.";
                        break;
                    case Env.QA:
                        prefix = "qa.";
                        break;
                }
                return prefix + "keepersecurity.com";
            }
        }

        /// <summary>
        /// An empty host falls back to DefaultHost. The URL always uses https and the "console"
        /// path, with no explicit port.
        /// </summary>
        public Uri GetAdminConsoleUrl(string hostName)
        {
            if (string.IsNullOrEmpty(hostName)) hostName = DefaultHost;

            var ub = new UriBuilder()
            {
                Scheme = "https",
                Host = hostName,
                Path = "console"
            };
            return ub.Uri;
        }

        /// <summary>
        /// Unlike the console URL, this always uses the environment's default host, whatever server
        /// the user logged into.
        /// </summary>
        public Uri GetUpgradeUrl()
        {
            var ub = new UriBuilder()
            {
                Scheme = "https",
                Host = DefaultHost,
                Path = "bridge/bridge_version.txt"
            };
            return ub.Uri;
        }
    }
}
