/*
 * Installs, removes, starts and stops the Windows service whose installers live in the given
 * type's assembly; serviceName is used to find it through the service control manager. Each public
 * method first asks IsServiceInstalled, so calls on a missing service return quietly.
 * InstallService reinstalls over an existing service by uninstalling it first.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.ServiceProcess;

namespace WelmeTec
{
    class InstallerService
    {
        private string serviceName;
        private Type serviceType;

        public InstallerService(string serviceName, Type serviceType)
        {
            this.serviceName = serviceName;
            this.serviceType = serviceType;
        }

        private bool IsServiceInstalled()
        {
            // ServiceController doesn't check the name when constructed. Reading Status is what
            // fails for an unknown service, and that failure means "not installed".
            using (var serviceController = new ServiceController(serviceName))
            {
                try
                {
                    var status = serviceController.Status;
                }
                catch
                {
                    return false;
                }
                return true;
            }
        }

        private bool IsRunning()
        {
            using (var serviceController = new ServiceController(serviceName))
            {
                if (!IsServiceInstalled())
                {
                    return false;
                }
                return serviceController.Status == ServiceControllerStatus.Running;
            }
        }

        private AssemblyInstaller GetInstaller()
        {
            // AssemblyInstaller runs each installer class marked RunInstaller(true) in that
            // assembly; the null command line passes no extra options.
            return new AssemblyInstaller(serviceType.Assembly, null) {UseNewContext = true};
        }

        public void InstallService()
        {
            if (IsServiceInstalled())
            {
                UninstallService();
            }
            using (var installer = GetInstaller())
            {
                IDictionary state = new Hashtable();
                try
                {
                    // Install and Commit share one state dictionary, which Rollback needs to undo
                    // what Install did. A Rollback failure is ignored, and the original exception
                    // is rethrown with its stack intact.
                    installer.Install(state);
                    installer.Commit(state);
                }
                catch
                {
                    try
                    {
                        installer.Rollback(state);
                    }
                    catch
                    {
                    }
                    throw;
                }
            }
        }

        public void UninstallService()
        {
            if (!IsServiceInstalled())
            {
                return;
            }
            using (var installer = GetInstaller())
            {
                IDictionary state = new Hashtable();
                installer.Uninstall(state);
            }
        }

        public void StartService()
        {
            if (!IsServiceInstalled())
            {
                return;
            }
            using (var serviceController = new ServiceController(serviceName))
            {
                if (serviceController.Status != ServiceControllerStatus.Running)
                {
                    serviceController.Start();
                    // WaitForStatus throws System.ServiceProcess.TimeoutException if Running isn't
                    // reached within 10 seconds, so a hanging start surfaces as an error.
                    serviceController.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(10));
                }
            }
        }

        public void StopService()
        {
            if (!IsServiceInstalled())
            {
                return;
            }
            using (var serviceController = new ServiceController(serviceName))
            {
                if (serviceController.Status != ServiceControllerStatus.Stopped)
                {
                    serviceController.Stop();
                    // Same 10-second limit, here waiting for Stopped.
                    serviceController.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(10));
                }
            }
        }
    }
}
