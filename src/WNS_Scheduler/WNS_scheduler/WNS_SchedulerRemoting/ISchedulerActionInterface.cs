namespace BelneVel.WNS_SchedulerRemoting
{
	/// <summary>
	/// Schnittstelle einer Scheduleraktion (Klasse mit leerem Konstruktor im Verzeichnis Actions)
	/// </summary>
	public interface ISchedulerActionInterface
	{
		/// <summary>
		/// Konfigurationsdaten der Aktion
		/// </summary>
		SchedulerActionConfigurationData ConfigurationData
		{
			// Before any set, ExampleAction returns its defaults here.
			get;
			set;
		}

		/// <summary>
		/// Die Aktion ausfuehren
		/// </summary>
		void ExecuteAction();
	}
}
