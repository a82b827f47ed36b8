/*
 * A Windows service that hosts the OWIN web app built by Startup on the configured port. When
 * ActivateDowntimeMonitor is "1", it also starts the hardware downtime monitor. Stopping the
 * service only writes a log line.
 */
using System;
using System.ServiceProcess;
using System.Configuration;
using Microsoft.Owin.Hosting;
using CRIMS;

namespace RalleLor.CRIMS.Server
{
    class WService : ServiceBase
    {

        private System.ComponentModel.IContainer components = null;

        public WService()
        {
            InitializeComponent();

        }
        protected override void OnStart(string[] args)
        {
            try
            {
                String port = ConfigurationSettings.AppSettings["Port"].ToString();
                string baseAddress = string.Format("http://+:" + port + "/");
                IDisposable server = WebApp.Start<Startup>(baseAddress);

                // The null check keeps StartSLA from running again once the monitor thread exists.
                if (ConfigurationManager.AppSettings["ActivateDowntimeMonitor"] == "1" && HardwareDowntime.objSLA == null)
                {
                    HardwareDowntime.StartSLA();
                }

                Helper.WriteLog("Crims server running at " + baseAddress);
            }
            catch(Exception e)
            {
                // The whole exception is logged, inner ones included, and the start fails.
                Helper.WriteLog(string.Format("Failed to start Crims server. Error: {0}",e));
                throw;
            }
        }

        protected override void OnStop()
        {
            Helper.WriteLog("Crims server stopped.");

        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = "WService";
        }
    }
}
