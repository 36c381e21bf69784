namespace BelneVel.WNS_SchedulerRemoting
{
	using System;
	using System.Xml;
	using System.Xml.Serialization;

	/// <summary>
	/// Konfigurationsdaten einer Scheduleraktion (per Remoting als Wert, in der Konfigurationsdatei als Xml)
	/// </summary>
	[Serializable]
	public class SchedulerActionConfigurationData
	{
		/// <summary>
		/// ID der Aktion im Scheduler
		/// </summary>
		public ushort ActionId;
		/// <summary>
		/// Der Name
		/// </summary>
		public string ActionName;
		/// <summary>
		/// Die Beschreibung
		/// </summary>
		public string ActionDescription;
		/// <summary>
		/// Zur Ausfuehrung benoetigter Typ
		/// </summary>
		public SchedulerActionType ActionType;
		/// <summary>
		/// Haengt die Aktion von Cross ab
		/// </summary>
		public bool DependsOnCross;
		/// <summary>
		/// Datei der Assembly mit der Schedulerklasse
		/// </summary>
		public string ActionAssemblyName;
		/// <summary>
		/// Typ der Schedulerklasse
		/// </summary>
		public string ActionTypeName;
		/// <summary>
		/// Ist die Aktion eingeschaltet?
		/// </summary>
		public bool IsActionEnabled;
		/// <summary>
		/// Minimales Wiederholintervall
		/// </summary>
		[XmlIgnore]
		public TimeSpan MinRepeatInterval;
		/// <summary>
		/// Wiederholintervall
		/// </summary>
		[XmlIgnore]
		public TimeSpan RepeatInterval;
		/// <summary>
		/// Zeitpunkt der letzten Ausfuehrung
		/// </summary>
		public DateTime LastExecutionTime;
		/// <summary>
		/// Zeitpunkt der ersten Ausfuehrung
		/// </summary>
		public DateTime FirstTimeToExecute;
		/// <summary>
		/// Private Konfigurationsdaten der Aktion
		/// </summary>
		public string PrivateConfigurationData;
		/// <summary>
		/// Konfigurationsschnittstelle (wird nicht uebertragen)
		/// </summary>
		public object ConfigurationInterface;

		/// <summary>
		/// MinRepeatInterval als Text, denn der XmlSerializer speichert keine TimeSpan
		/// </summary>
		[XmlElement("MinRepeatInterval")]
		public string MinRepeatIntervalText
		{
			// XmlConvert writes an ISO 8601 duration, for example 5 seconds as "PT5S", under the
			// element RepeatInterval or MinRepeatInterval.
			get {return XmlConvert.ToString(MinRepeatInterval);}
			// Text that is not a valid duration throws a FormatException, so a bad value in the
			// file stops deserialization.
			set {MinRepeatInterval = XmlConvert.ToTimeSpan(value);}
		}

		/// <summary>
		/// RepeatInterval als Text, denn der XmlSerializer speichert keine TimeSpan
		/// </summary>
		[XmlElement("RepeatInterval")]
		public string RepeatIntervalText
		{
			// For example, 1 second is stored as "PT1S" and is read back on restart.
			get {return XmlConvert.ToString(RepeatInterval);}
			set {RepeatInterval = XmlConvert.ToTimeSpan(value);}
		}
	}
}
