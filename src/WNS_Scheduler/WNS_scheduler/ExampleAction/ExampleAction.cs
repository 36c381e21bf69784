namespace BelneVel.WNS_Scheduler.Actions
{
	using System;
	using System.IO;
	using BelneVel.WNS_SchedulerRemoting;

	/// <summary>
	/// Beispielaktion: schreibt bei jeder Ausfuehrung die Zeit und ihren Namen in eine Datei
	/// </summary>
	public class ExampleAction : ISchedulerActionInterface
	{
		/// <summary>
		/// Die gesetzten Konfigurationsdaten, oder null
		/// </summary>
		private SchedulerActionConfigurationData configurationData;

		/// <summary>
		/// Konfigurationsdaten, ohne gesetzte Daten die Vorgaben der Aktion
		/// </summary>
		public SchedulerActionConfigurationData ConfigurationData
		{
			get
			{
				if(configurationData != null)
					return configurationData;

				// Without set data, every read builds a new object, so changes made to the
				// returned defaults are lost and each run reads fresh defaults.
				SchedulerActionConfigurationData defaults = new SchedulerActionConfigurationData();
				defaults.ActionName = "ExampleAction";
				defaults.ActionDescription = "Schreibt Zeit und Namen der Aktion in eine Datei";
				defaults.ActionType = SchedulerActionType.EveryBodyCanDoIt;
				defaults.IsActionEnabled = true;
				defaults.RepeatInterval = TimeSpan.FromSeconds(5);
				// Die Datei liegt neben der Assembly
				defaults.PrivateConfigurationData = Path.Combine(Path.GetDirectoryName(GetType().Assembly.Location), "ExampleAction.log");
				return defaults;
			}
			set {configurationData = value;}
		}

		/// <summary>
		/// Die Aktion ausfuehren
		/// </summary>
		public void ExecuteAction()
		{
			SchedulerActionConfigurationData data = ConfigurationData;
			// The "s" format has no spaces, so the first space-separated field of each line is the
			// time, which ServiceTests parses back.
			File.AppendAllText(data.PrivateConfigurationData, DateTime.Now.ToString("s") + " " + data.ActionName + Environment.NewLine);
		}
	}
}
