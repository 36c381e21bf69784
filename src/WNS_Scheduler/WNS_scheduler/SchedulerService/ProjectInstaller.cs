/*
 * Registers the scheduler as a Windows service that runs under LocalSystem and starts manually.
 * Before uninstalling, it tries to stop the running service.
 */
namespace BelneVel.WNS_Scheduler
{
	using System.Collections;
	using System.Configuration.Install;
	using System.ComponentModel;
	using System.ServiceProcess;

	/// <summary>
	/// Klasse fr Service-Installation 
	/// </summary>
	[RunInstaller(true)]
	public class ProjectInstaller : System.Configuration.Install.Installer
	{
        /// <summary>
        /// Servicename
        /// </summary>
        public static readonly string SchedulerServiceName = "LANDALIA Scheduler Service";

		/// <summary>
        /// Installer ServiceProzess
		/// </summary>
		private ServiceProcessInstaller serviceProcessInstaller;
		/// <summary>
		/// Its name is the same one the service assigns itself at runtime, so the two stay matched.
		/// </summary>
		private ServiceInstaller serviceInstaller;

		/// <summary>
		/// Konstruktor
		/// </summary>
		public ProjectInstaller()
		{
			// This call is required by the Designer.
			InitializeComponent();

 		}

		/// <summary>
		/// InitializeComponent-Prozedur
		/// </summary>
		private void InitializeComponent() 
		{
			serviceProcessInstaller = new ServiceProcessInstaller();
			serviceInstaller = new ServiceInstaller();
            serviceProcessInstaller.Account = ServiceAccount.LocalSystem;
            serviceInstaller.DisplayName = SchedulerServiceName;
            serviceInstaller.ServiceName = SchedulerServiceName;
            serviceInstaller.StartType = ServiceStartMode.Manual;
            Installers.AddRange(new Installer[] { serviceProcessInstaller, serviceInstaller });
		}

		/// <summary>
		/// Vor der Deinstallation
		/// </summary>
		protected override void OnBeforeUninstall(System.Collections.IDictionary savedState)
		{
			// Any exception from creating or stopping the controller is swallowed, so uninstalling
			// still goes ahead.
			try 
			{
                ServiceController sc = new ServiceController(SchedulerServiceName);
				if(sc != null)
					sc.Stop();
			}
			catch
			{
			}

			base.OnBeforeUninstall (savedState);
		}
	}
}
