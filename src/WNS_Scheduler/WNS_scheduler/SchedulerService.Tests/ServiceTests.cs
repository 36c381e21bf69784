namespace BelneVel.WNS_Scheduler.Tests
{
	using System;
	using System.Diagnostics;
	using System.IO;
	using System.Linq;
	using System.Reflection;
	using System.ServiceProcess;
	using System.Threading;
	using BelneVel.WNS_SchedulerRemoting;
	using Xunit;

	/// <summary>
	/// Die Aufgaben des Services, wie das Programm sie zusammensetzt
	/// </summary>
	public class ServiceTests
	{
		/// <summary>
		/// Start: Aktion aus Actions laden, zyklisch ausfuehren, ActionsConfigurations.Config schreiben
		/// </summary>
		[Fact]
		public void StartLoadsTheActionFromActionsAndRunsItAtItsInterval()
		{
			using(ServiceRun run = new ServiceRun())
			{
				// Eine Assembly mit nicht ladbaren Typen (ohne xunit.abstractions) haelt die Liste nicht auf,
				// und Actions, das erst nach dem ersten Tick erscheint, wird noch gefunden
				string actions = Path.Combine(run.ServiceDirectory, "Actions");
				// Loading types from this assembly fails because xunit.abstractions is not copied.
				File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "xunit.execution.desktop.dll"), Path.Combine(actions, "xunit.execution.desktop.dll"));
				// Actions is missing at the first tick and is moved back after 8 seconds.
				Directory.Move(actions, actions + ".aside");
				ThreadPool.QueueUserWorkItem(state => { Thread.Sleep(8000); Directory.Move(actions + ".aside", actions); });
				// Start waits up to 30 seconds for the first line, which covers the 8 second
				// delay.
				run.Start();
				Assert.True(ServiceRun.WaitFor(() => run.Lines() >= 2, 30));
				string[] lines = File.ReadAllLines(run.LogFile);
				// The 5 seconds are the default interval of ExampleAction.
				Assert.True(DateTime.Parse(lines[1].Split(' ')[0]) - DateTime.Parse(lines[0].Split(' ')[0]) >= TimeSpan.FromSeconds(5));
				Assert.Contains("<ActionTypeName>BelneVel.WNS_Scheduler.Actions.ExampleAction</ActionTypeName>", File.ReadAllText(run.ConfigFile));
			}
		}

		/// <summary>
		/// Remoting: GetActions liefert die Aktion, ChangeAction aendert und speichert sie
		/// </summary>
		[Fact]
		public void RemoteClientReadsAndChangesTheAction()
		{
			using(ServiceRun run = new ServiceRun())
			{
				run.Start();
				ISchedulerService service = ServiceRun.Remote();
				SchedulerActionConfigurationData data = Assert.Single(service.GetActions());
				Assert.Equal("ExampleAction", data.ActionName);
				Assert.Equal(TimeSpan.FromSeconds(5), data.RepeatInterval);

				data.ActionName = "Changed";
				data.IsActionEnabled = false;
				service.ChangeAction(data);
				// Counted after disabling; 11 seconds cover two 5 second intervals, so an enabled
				// action would have added lines.
				int lines = run.Lines();
				data = Assert.Single(service.GetActions());
				Assert.Equal("Changed", data.ActionName);
				Assert.False(data.IsActionEnabled);
				Assert.Contains("<ActionName>Changed</ActionName>", File.ReadAllText(run.ConfigFile));
				Thread.Sleep(11000);
				Assert.Equal(lines, run.Lines());
			}
		}

		/// <summary>
		/// Stop speichert die Aktionen, der Neustart laedt sie mit ihren Einstellungen
		/// </summary>
		[Fact]
		public void StopSavesTheActionsAndRestartLoadsThem()
		{
			using(ServiceRun run = new ServiceRun())
			{
				run.Start();
				ISchedulerService service = ServiceRun.Remote();
				SchedulerActionConfigurationData data = service.GetActions()[0];
				data.ActionName = "Saved";
				data.RepeatInterval = TimeSpan.FromSeconds(1);
				service.ChangeAction(data);
				// Deleted after ChangeAction, so a file found after Stop can only come from saving
				// on stop.
				File.Delete(run.ConfigFile);
				run.Stop();
				Assert.Contains("<ActionName>Saved</ActionName>", File.ReadAllText(run.ConfigFile));

				// Every line after the restart comes from the restarted service, and " Saved"
				// shows that it uses the loaded name.
				File.Delete(run.LogFile);
				run.Start();
				Assert.True(ServiceRun.WaitFor(() => run.Lines() >= 2, 30));
				Assert.All(File.ReadAllLines(run.LogFile), line => Assert.EndsWith(" Saved", line));
				data = Assert.Single(service.GetActions());
				Assert.True(data.IsActionEnabled);
				// The interval comes back from the file through RepeatIntervalText.
				Assert.Equal(TimeSpan.FromSeconds(1), data.RepeatInterval);
			}
		}

		/// <summary>
		/// Eine von Cross abhaengige Aktion laeuft nur, solange cross3 laeuft
		/// </summary>
		[Fact]
		public void CrossDependentActionRunsOnlyWhileCrossRuns()
		{
			using(ServiceRun run = new ServiceRun())
			{
				run.Start();
				ISchedulerService service = ServiceRun.Remote();
				SchedulerActionConfigurationData data = service.GetActions()[0];
				data.DependsOnCross = true;
				service.ChangeAction(data);
				int lines = run.Lines();
				// 7 seconds exceed the 5 second interval, so without cross3 no line may appear.
				Thread.Sleep(7000);
				Assert.Equal(lines, run.Lines());

				ProcessStartInfo startInfo = new ProcessStartInfo("sh", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cross3"));
				startInfo.UseShellExecute = false;
				using(Process cross = Process.Start(startInfo))
				{
					try
					{
						// Two new lines show that the action keeps running while cross3 runs.
						Assert.True(ServiceRun.WaitFor(() => run.Lines() >= lines + 2, 30));
					}
					finally
					{
						cross.Kill();
						cross.WaitForExit();
					}
				}
				// Lets a run that is in progress finish its line before counting.
				Thread.Sleep(1000);
				lines = run.Lines();
				// 11 seconds cover two 5 second intervals.
				Thread.Sleep(11000);
				Assert.Equal(lines, run.Lines());
			}
		}

		/// <summary>
		/// Kommando 130 an einem Objekt, wie Remoting es erzeugt: erst die Liste aufbauen, dann ausfuehren
		/// </summary>
		[Fact]
		public void CustomCommand130BuildsTheActionListThenRunsTheActions()
		{
			// Works in the directory of the service assembly itself, so an old config file and log
			// are removed first.
			string directory = Path.GetDirectoryName(typeof(SchedulerService).Assembly.Location);
			string configFile = Path.Combine(directory, "ActionsConfigurations.Config");
			string logFile = Path.Combine(directory, "Actions", "ExampleAction.log");
			Directory.CreateDirectory(Path.Combine(directory, "Actions"));
			File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ExampleAction.dll"), Path.Combine(directory, "Actions", "ExampleAction.dll"), true);
			File.Delete(configFile);
			File.Delete(logFile);

			// The constructor is not public, hence the true argument.
			ServiceBase service = (ServiceBase)Activator.CreateInstance(typeof(SchedulerService), true);
			// OnCustomCommand is protected in ServiceBase and can only be reached by reflection.
			MethodInfo onCustomCommand = typeof(ServiceBase).GetMethod("OnCustomCommand", BindingFlags.NonPublic | BindingFlags.Instance);
			onCustomCommand.Invoke(service, new object[] {130});
			Assert.True(File.Exists(configFile));
			// The first 130 only builds the list and writes the config file; no action runs yet.
			Assert.False(File.Exists(logFile));
			onCustomCommand.Invoke(service, new object[] {130});
			// The second 130 runs the actions, and the log appears later, hence the wait.
			Assert.True(ServiceRun.WaitFor(() => File.Exists(logFile), 10));
		}

		/// <summary>
		/// Der Installer installiert den Service unter seinem Namen und deinstalliert ihn
		/// </summary>
		[Fact]
		public void InstallerInstallsAndUninstallsTheServiceUnderItsName()
		{
			Activator.CreateInstance(typeof(SchedulerService), true);
			// Constructing the service stores it in the static field instance.
			ServiceBase service = (ServiceBase)typeof(SchedulerService).GetField("instance", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
			Assert.Equal(service.ServiceName, new ProjectInstaller().Installers.OfType<ServiceInstaller>().Single().ServiceName);

			using(ServiceRun run = new ServiceRun())
			{
				// installutil nimmt jedes Argument mit / als Option, daher der relative Name
				Assert.Equal(0, run.Run("mono", "/usr/lib/mono/4.5/installutil.exe SchedulerService.exe"));
				// /u uninstalls; both steps must return exit code 0.
				Assert.Equal(0, run.Run("mono", "/usr/lib/mono/4.5/installutil.exe /u SchedulerService.exe"));
			}
		}
	}
}
