namespace BelneVel.WNS_Scheduler.Tests
{
	using System;
	using System.Diagnostics;
	using System.IO;
	using System.Threading;
	using BelneVel.WNS_SchedulerRemoting;
	using Xunit;

	/// <summary>
	/// Kopie der Buildausgabe in einem temporaeren Verzeichnis, mit der Beispielaktion in Actions,
	/// gestartet und gestoppt mit mono-service
	/// </summary>
	internal sealed class ServiceRun : IDisposable
	{
		/// <summary>
		/// Remoting-URL aus SchedulerService.exe.config
		/// </summary>
		public const string Url = "tcp://localhost:8130/SchedulerService.rem";
		/// <summary>
		/// Verzeichnis mit SchedulerService.exe
		/// </summary>
		public readonly string ServiceDirectory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		/// <summary>
		/// Die Lockdatei von mono-service mit der Prozess-ID
		/// </summary>
		private readonly string lockFile;

		/// <summary>
		/// Konstruktor: die Buildausgabe kopieren
		/// </summary>
		public ServiceRun()
		{
			// The test build output must contain the service files and ExampleAction.dll.
			string build = AppDomain.CurrentDomain.BaseDirectory;
			Directory.CreateDirectory(Path.Combine(ServiceDirectory, "Actions"));
			foreach(string name in new string[] {"SchedulerService.exe", "SchedulerService.exe.config", "WNS_SchedulerRemoting.dll"})
				File.Copy(Path.Combine(build, name), Path.Combine(ServiceDirectory, name));
			// Only ExampleAction.dll goes into Actions, so the service finds exactly this one
			// action.
			File.Copy(Path.Combine(build, "ExampleAction.dll"), Path.Combine(ServiceDirectory, "Actions", "ExampleAction.dll"));
			lockFile = Path.Combine(ServiceDirectory, "service.lock");
		}

		/// <summary>
		/// Datei, in die die Beispielaktion schreibt
		/// </summary>
		public string LogFile
		{
			// ExampleAction puts its log next to its own assembly, which is in Actions.
			get {return Path.Combine(ServiceDirectory, "Actions", "ExampleAction.log");}
		}

		/// <summary>
		/// ActionsConfigurations.Config neben SchedulerService.exe
		/// </summary>
		public string ConfigFile
		{
			get {return Path.Combine(ServiceDirectory, "ActionsConfigurations.Config");}
		}

		/// <summary>
		/// Der Scheduler ueber Remoting
		/// </summary>
		public static ISchedulerService Remote()
		{
			// The URL has a fixed port, so two service runs at the same time would clash.
			return (ISchedulerService)Activator.GetObject(typeof(ISchedulerService), Url);
		}

		/// <summary>
		/// Anzahl der Zeilen, die die Beispielaktion geschrieben hat
		/// </summary>
		public int Lines()
		{
			// No log file yet counts as zero lines.
			return File.Exists(LogFile) ? File.ReadAllLines(LogFile).Length : 0;
		}

		/// <summary>
		/// Den Service starten und warten, bis die Beispielaktion gelaufen ist
		/// </summary>
		public void Start()
		{
			// Exit code 0 only means the start command succeeded; the first log line shows that
			// the action really ran.
			Assert.Equal(0, Run("mono-service", "-d:" + ServiceDirectory + " -l:" + lockFile + " " + Path.Combine(ServiceDirectory, "SchedulerService.exe")));
			Assert.True(WaitFor(() => Lines() >= 1, 30));
		}

		/// <summary>
		/// Den Service ueber seine Prozess-ID stoppen; OnStop laeuft
		/// </summary>
		public void Stop()
		{
			// The lock file holds the process ID, and its removal shows that the service has
			// ended.
			Run("kill", File.ReadAllText(lockFile).Trim());
			Assert.True(WaitFor(() => !File.Exists(lockFile), 10));
		}

		/// <summary>
		/// Ein Programm im Verzeichnis des Services ausfuehren und seinen Exitcode liefern
		/// </summary>
		public int Run(string fileName, string arguments)
		{
			ProcessStartInfo startInfo = new ProcessStartInfo(fileName, arguments);
			// UseShellExecute must be false here so that the process starts with WorkingDirectory
			// as its working directory.
			startInfo.UseShellExecute = false;
			startInfo.WorkingDirectory = ServiceDirectory;
			using(Process process = Process.Start(startInfo))
			{
				process.WaitForExit();
				return process.ExitCode;
			}
		}

		/// <summary>
		/// Warten, bis die Bedingung erfuellt ist
		/// </summary>
		public static bool WaitFor(Func<bool> condition, int seconds)
		{
			// The condition is checked before the deadline and every 200 ms, so the wait can
			// overshoot by up to one sleep.
			DateTime end = DateTime.Now.AddSeconds(seconds);
			while(!condition())
			{
				if(DateTime.Now > end)
					return false;
				Thread.Sleep(200);
			}
			return true;
		}

		/// <summary>
		/// Den Service stoppen und das Verzeichnis loeschen
		/// </summary>
		public void Dispose()
		{
			// Stop only while the lock file exists, so a service that is already stopped is not
			// killed again.
			if(File.Exists(lockFile))
				Stop();
			Directory.Delete(ServiceDirectory, true);
		}
	}
}
