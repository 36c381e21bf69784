namespace BelneVel.WNS_SchedulerRemoting
{
	/// <summary>
	/// Zur Ausfuehrung benoetigter Typ
	/// </summary>
	public enum SchedulerActionType
	{
		/// <summary>
		/// Jeder darf die Aktion ausfuehren
		/// </summary>
		EveryBodyCanDoIt
	}
}
