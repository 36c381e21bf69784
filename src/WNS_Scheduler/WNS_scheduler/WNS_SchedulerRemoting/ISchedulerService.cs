namespace BelneVel.WNS_SchedulerRemoting
{
	/// <summary>
	/// Remotingschnittstelle des Schedulers fuer die Konfiguration
	/// </summary>
	public interface ISchedulerService
	{
		/// <summary>
		/// Die Aktion mit der ActionId aendern
		/// </summary>
		/// <param name="actionConfigurationData"></param>
		void ChangeAction(SchedulerActionConfigurationData actionConfigurationData);

		/// <summary>
		/// Gibt die Daten aller Scheduleractions zurueck
		/// </summary>
		SchedulerActionConfigurationData[] GetActions();
	}
}
