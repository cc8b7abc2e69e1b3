/*
 * Registers a Windows service under the LocalSystem account, set to start automatically after four
 * named services; the constructor builds a process installer holding one service installer and
 * adds it to this installer.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace Service
{
	[RunInstaller(true)]
	public class ServiceInstaller : Installer
	{
		private ServiceProcessInstaller cgServiceProcessInstaller;

		private System.ServiceProcess.ServiceInstaller cgServiceInstaller;

		private System.ComponentModel.IContainer components = null;

		public ServiceInstaller()
		{
			this.InitializeComponent();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && this.components != null)
			{
				this.components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// The service installer is nested under the process installer, so installing runs both;
		/// with LocalSystem, the null credentials are not used.
		/// </summary>
		private void InitializeComponent()
		{
			this.cgServiceProcessInstaller = new ServiceProcessInstaller();
			this.cgServiceInstaller = new System.ServiceProcess.ServiceInstaller();
			this.cgServiceProcessInstaller.Account = ServiceAccount.LocalSystem;
			this.cgServiceProcessInstaller.Installers.AddRange(new Installer[]
			{
				this.cgServiceInstaller
			});
			this.cgServiceProcessInstaller.Password = null;
			this.cgServiceProcessInstaller.Username = null;
			this.cgServiceInstaller.Description = "Service for ZentaVik 5";
			this.cgServiceInstaller.DisplayName = "ZentaVik 5 Client Service";
			this.cgServiceInstaller.ServiceName = "CGVPNCliService";
			this.cgServiceInstaller.ServicesDependedOn = new string[]
			{
				"LanmanServer",
				"Dhcp",
				"Winmgmt",
				"RpcSs"
			};
			this.cgServiceInstaller.StartType = ServiceStartMode.Automatic;
			this.Installers.AddRange(new Installer[]
			{
				this.cgServiceProcessInstaller
			});
		}
	}
}
