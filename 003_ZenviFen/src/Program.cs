/*
 * Entry point that either manages its own Windows service registration from a command-line switch,
 * when run interactively, or runs as the service. The arguments are concatenated and compared as
 * one string. --install reinstalls when a service with the assembly's name already exists,
 * --uninstall removes it, --status prints the running assembly's version and path, and any other
 * input does nothing.
 */
using System;
using System.Linq;
using System.Configuration.Install;
using System.ServiceProcess;
using System.Reflection;

namespace ZenviFen
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main(string[] args)
        {
            // UserInteractive is false when the service control manager starts the process, which
            // sends that case to ServiceBase.Run.
            if (Environment.UserInteractive)
            {
                // Because the arguments are concatenated, ["--in", "stall"] also matches, while
                // ["--install", "x"] becomes "--installx" and matches no branch.
                if (string.Concat(args) == "--install")
                {
                    if (AlreadyInstalled())
                    {
                        Console.WriteLine(System.Reflection.Assembly.GetExecutingAssembly().GetName().Name + " already installed, removing service...");
                        // Uninstalls with "/u" on this assembly's path and then installs again, so
                        // the registration points at the running executable.
                        ManagedInstallerClass.InstallHelper(new string[] { "/u", System.Reflection.Assembly.GetExecutingAssembly().Location });
                        Console.WriteLine("Re-installing " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Name + "...");
                        ManagedInstallerClass.InstallHelper(new string[] { System.Reflection.Assembly.GetExecutingAssembly().Location });
                    }
                    else
                    {
                        Console.WriteLine("Installing " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Name + "...");
                        ManagedInstallerClass.InstallHelper(new string[] { System.Reflection.Assembly.GetExecutingAssembly().Location });
                    }
                }
                else if (string.Concat(args) == "--uninstall")
                {
                    if (AlreadyInstalled())
                    {
                        Console.WriteLine("Uninstalling " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Name + "...");
                        ManagedInstallerClass.InstallHelper(new string[] { "/u", System.Reflection.Assembly.GetExecutingAssembly().Location });
                    }
                    else
                    {
                        Console.WriteLine(System.Reflection.Assembly.GetExecutingAssembly().GetName().Name + " is not installed...");

                    }
                }
                else if (string.Concat(args) == "--status")
                {
                    if (AlreadyInstalled())
                    {
                        Console.WriteLine(System.Reflection.Assembly.GetExecutingAssembly().GetName().Name + " is installed: ");
                        // Prints Major.Minor.Build of the running assembly, leaving out the
                        // revision; nothing is read from the registered service itself.
                        Console.WriteLine("Installed version: " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.Major + "." + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.Minor + "." + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.Build);
                        Console.WriteLine("Installed location: " + System.Reflection.Assembly.GetExecutingAssembly().Location);
                    }
                    else
                    {
                        Console.WriteLine(System.Reflection.Assembly.GetExecutingAssembly().GetName().Name + " is not installed.");
                    }

                }
            }
            else
            {
                // ServiceBase.Run blocks until the service stops.
                ServiceBase.Run(new JalbeVex());
            }
        }
        /// <summary>
        /// Reports true when any installed service's ServiceName equals the assembly name exactly,
        /// with a case-sensitive comparison.
        /// </summary>
        static bool AlreadyInstalled()
        {
            return ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == Assembly.GetExecutingAssembly().GetName().Name) != null;
        }
    }
}
