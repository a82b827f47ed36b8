/*
 * Registers the process as a Windows service when it is installed through the installer tools. The
 * service runs as LocalSystem and starts automatically, with a delayed start after boot.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace RalleLor.CRIMS.Server
{
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        public ServiceProcessInstaller serviceProcessInstaller1;
        public ServiceInstaller serviceInstaller1;

        private IContainer components = null;

        public ProjectInstaller()
        {
            InitializeComponent();

        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// ServiceName must stay equal to the name that WService sets for itself.
        /// </summary>
        private void InitializeComponent()
        {
            this.serviceProcessInstaller1 = new ServiceProcessInstaller();
            this.serviceInstaller1 = new ServiceInstaller();

            this.serviceProcessInstaller1.Account = ServiceAccount.LocalSystem;
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;

            this.serviceInstaller1.DelayedAutoStart = true;
            this.serviceInstaller1.Description = "RalleLor CRIMS SignalR Server";
            this.serviceInstaller1.DisplayName = "RalleLor CRIMS SignalR Server";
            this.serviceInstaller1.ServiceName = "WService";
            this.serviceInstaller1.StartType = ServiceStartMode.Automatic;

            this.Installers.AddRange(new Installer[]
            {
                this.serviceProcessInstaller1,
                this.serviceInstaller1
            });
        }
    }
}
