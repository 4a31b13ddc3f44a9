/*
 * Registers the service for installation, running it as LocalSystem with automatic start and
 * installing both the process installer and the service installer together.
 */
using System.ServiceProcess;
using System.Configuration.Install;
using System.ComponentModel;

namespace WindowsService1
{
    [RunInstaller(true)]
    public class ProjectInstaller : System.Configuration.Install.Installer
    {
        private IContainer components = null;

        private ServiceProcessInstaller serviceProcessInstaller1;
        private ServiceInstaller serviceInstaller1;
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
            this.serviceProcessInstaller1 = new ServiceProcessInstaller();
            this.serviceInstaller1 = new ServiceInstaller();

            this.serviceProcessInstaller1.Account = ServiceAccount.LocalSystem;
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;

            this.serviceInstaller1.Description = "Service to check comptuer Collection";
            this.serviceInstaller1.DisplayName = "SCCMComputerCollection";
            this.serviceInstaller1.ServiceName = "SCCMComputerCollection";
            this.serviceInstaller1.StartType = ServiceStartMode.Automatic;


            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.serviceProcessInstaller1,
            this.serviceInstaller1});

        }
        public ProjectInstaller()
        {
            InitializeComponent();
        }
    }
}
