/*
 * Provides base view model types and merges the directory's domains with their saved settings.
 * Screens reach services through ContainerViewModel, which resolves them on every property read.
 * LoadDomainList returns the merged domains at once, while a background task tries an LDAP bind to
 * each domain and reports the failures through a callback.
 */
using GarleRio.Service;
using BrivaLin;
using System;
using System.ComponentModel;
using System.Net;
using System.DirectoryServices.Protocols;
using System.Linq;
using BrivaLin.Data;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace GarleRio
{
    /// <summary>
    /// Dispose does nothing here. MainWindow and App call it when a screen's DataContext is
    /// dropped, so overriding it is how a view model releases what it holds.
    /// </summary>
    public class BaseViewModel: INotifyPropertyChanged, IDisposable
    {
        public event PropertyChangedEventHandler PropertyChanged;
        public virtual void Dispose()
        { }
        public void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    public class ContainerViewModel : BaseViewModel
    {
        public ContainerViewModel(IServiceResolver container)
        {
            Container = container;
        }

        protected internal IServiceResolver Container { get; }
        /// <summary>
        /// Resolved on every read, so each access gets whatever the registration returns; for the
        /// message box, App creates a new one every time.
        /// </summary>
        protected internal IMessageBoxService MsgBoxService { get { return Container.Resolve<IMessageBoxService>(); } }
        protected internal ServiceEndpoint KeeperEndpoint { get { return Container.Resolve<ServiceEndpoint>(); } }
    }
    
    public static class SettingsExtensions
    {
        /// <summary>
        /// Returns null when LDAPHost is empty or the query finds no domains; in both cases the
        /// callback is never called. A duplicate ADGUID makes ToDictionary throw. Otherwise
        /// onDomainsChecked runs once. With UseGC, ExportForest or IsOpenLDAP set, it gets null,
        /// synchronously before the return. In all other cases it runs from a thread-pool task and
        /// gets a map from DomainGuid to error text for each failed domain, which is empty when all
        /// binds succeed.
        /// </summary>
        public static IEnumerable<KSDomain> LoadDomainList(this ServiceSettings settings, Action<Dictionary<string, string>> onDomainsChecked)
        {
            if (string.IsNullOrEmpty(settings.LDAPHost))
                return null;
            var domains = settings.QueryDomains().ToDictionary(d => d.ADGUID, d => new KSDomain(settings.IsOpenLDAP)
            {
                DomainGuid = d.ADGUID,
                DomainName = d.DomainName,
                DNPath = d.DNPath,
                IsForestRoot = d.IsForestRoot,
                TopLevelNode = "",
            });
            if (domains.Count == 0)
                return null;
            // The domain named exactly like LDAPHost is marked as forest root, whatever the query
            // reported.
            var domain = domains.Values.FirstOrDefault(x => x.DomainName == settings.LDAPHost);
            if (domain != null)
                domain.IsForestRoot = true;

            // Saved entries for domains the query no longer returns are ignored. Domains without
            // saved entries keep an empty TopLevelNode and their default filters.
            foreach (var pair in settings.Domains)
            {
                KSDomain d;
                if (domains.TryGetValue(pair.DomainGuid, out d))
                {
                    d.TopLevelNode = pair.TopLevelNode;
                    d.NodeFilter = pair.NodeFilter;
                    d.RoleFilter = pair.RoleFilter;
                    d.UserFilter = pair.UserFilter;
                    d.TeamFilter = pair.TeamFilter;
                }
            }

            if (settings.UseGC || settings.ExportForest || settings.IsOpenLDAP)
            {
                onDomainsChecked?.Invoke(null);
            }
            else
            {
                // Snapshot for the task; the caller gets the same KSDomain objects, which the task
                // only reads.
                var checkDomains = domains.Values.ToArray();
                Task.Run(() =>
                {
                    var result = new Dictionary<string, string>();
                    foreach (var checkDomain in checkDomains)
                    {
                        // Dns.GetHostEntry resolves the domain name to a host name. A lookup or
                        // bind failure is recorded under that domain, and the loop goes on to the
                        // next one.
                        try
                        {
                            // LDAP
                            using (var ldap = SettingsQueryExtensions.GetLdapConnection(
                                        new LdapConnectionParameters
                                        {
                                            IsOpenLdap = false,
                                            Host = Dns.GetHostEntry(checkDomain.DomainName).HostName,
                                            Port = settings.Port,
                                            UseSsl = settings.LDAPSSL,
                                            CertificateIssueLevel = settings.CertificateIssueLevel,
                                            UseGc = false,
                                        }))
                            {
                                ldap.Timeout = TimeSpan.FromSeconds(2);
                                var t = settings.GetLdapBindParameters();
                                t.IsOpenLdap = false;
                                ldap.BindLdapConnection(t);
                            }
                        }
                        catch (Exception ex)
                        {
                            // Keys cannot collide, because the domains came from a dictionary
                            // keyed on the same GUID.
                            result.Add(checkDomain.DomainGuid, ex.Message.TrimEnd(' ', '\r', '\n', '\t'));
                        }
                    }
                    onDomainsChecked?.Invoke(result);
                });
            }
            return domains.Values;
        }
    }

}
