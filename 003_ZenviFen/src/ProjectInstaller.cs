/*
 * Installer found through RunInstaller(true) by the install tooling; it registers the JalbeVex
 * service to run as LocalSystem and start automatically, with the same name shown as its display
 * name.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace ZenviFen
{
    /// <summary>
    /// Registers the JalbeVex service with the Windows service manager (--install).
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            Installers.Add(new ServiceProcessInstaller { Account = ServiceAccount.LocalSystem });
            Installers.Add(new ServiceInstaller
            {
                ServiceName = "JalbeVex",
                DisplayName = "JalbeVex",
                StartType = ServiceStartMode.Automatic,
            });
        }
    }
}
