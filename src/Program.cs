/*
 * Entry point. With no arguments, the process runs as the service under the service control
 * manager; with exactly one, it acts on that service from the command line. Two or more arguments
 * do nothing.
 */
using System;
using System.ServiceProcess;

namespace WelmeTec
{
    static class Program
    {
        private static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                var ServicesToRun = new ServiceBase[]
                                        {
                                            new NV4VService()
                                        };

                ServiceBase.Run(ServicesToRun);
            }
            else if (args.Length == 1)
            {
                // Must equal the ServiceName in NV4VService and ProjectInstaller.
                var ourInstaller = new InstallerService("BranoZo", typeof(NV4VService));
                switch (args[0])
                {
                    case "-install":
                        ourInstaller.InstallService();
                        ourInstaller.StartService();
                        break;
                    case "-uninstall":
                        ourInstaller.StopService();
                        ourInstaller.UninstallService();
                        break;
                    case "-console":
                        // Runs the server on this thread, without the service host.
                        new ListenerServer().Start();
                        break;
                    default:
                        Console.WriteLine("Option {0} not supported", args[0]);
                        break;
                }
            }
        }
    }
}
