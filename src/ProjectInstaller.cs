/*
 * Install-time settings for the service, found by AssemblyInstaller through RunInstaller(true).
 * The service runs as LocalSystem and starts automatically, but only after both services it
 * depends on are running.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace WelmeTec
{
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private IContainer components;
        private ServiceProcessInstaller serviceProcessInstaller1;
        private ServiceInstaller serviceInstaller1;

        public ProjectInstaller()
        {
            InitializeComponent();
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            serviceProcessInstaller1 = new ServiceProcessInstaller();
            serviceInstaller1 = new ServiceInstaller();
            serviceProcessInstaller1.Account = ServiceAccount.LocalSystem;
            serviceProcessInstaller1.Password = null;
            serviceProcessInstaller1.Username = null;
            serviceInstaller1.Description = "Handles interaction between Horizon View Connection Server and DalredorConnect  View Edition Management Appliance";
            serviceInstaller1.DisplayName = "DalredorConnect View Agent ";
            serviceInstaller1.ServiceName = "BranoZo";
            serviceInstaller1.ServicesDependedOn = new[] { "wsbroker", "MongoDB" };
            serviceInstaller1.StartType = ServiceStartMode.Automatic;
            Installers.AddRange(new Installer[] { serviceProcessInstaller1, serviceInstaller1 });
        }
    }
}
