namespace BelneVel.WNS_Scheduler
{
	using System;
    using BelneVel.WNS_SchedulerRemoting;

    /// <summary>
		/// Delegate fr die Aktion
		/// </summary>
		public delegate void ExecuteActionDelegate();

	/// <summary>
	/// Interne Klasse, zur Verwaltung von Scheduleraktionen
	/// </summary>
	[Serializable]
	public class SchedulerActionData  
	{
		/// <summary>
		/// Zhler
		/// </summary>
		private static ushort globalId = 1;
		/// <summary>
		/// ID
		/// </summary>
		public readonly ushort Id;
		/// <summary>
		/// Assemblyname
		/// </summary>
		private string actionAssemblyName;
		/// <summary>
		/// Typ der Schedulerklasse
		/// </summary>
		private string actionTypeName;
		/// <summary>
		/// Der Name
		/// </summary>
		public string Name;
		/// <summary>
		/// Die Beschreibung
		/// </summary>
		public string Description;
		/// <summary>
		/// Private konfigurationsdaten der Aktion
		/// </summary>
		public string PrivateConfigurationData;
		/// <summary>
		/// Zur Ausfhrung bentigte Typ (EveryBodyCanDoIt..)
		/// </summary>
		private SchedulerActionType actionType;
		/// <summary>
		/// Delegate fr die Ausfhrung
		/// </summary>
		private ExecuteActionDelegate executeActionDelegate;
		/// <summary>
		/// Zeitpunkt der ersten Ausfhrung
		/// </summary>
		public DateTime firstTimeToExecute;
		/// <summary>
		/// Zeitpunkt der letzten Ausfhrung
		/// </summary>
		private DateTime lastExecutionTime;
		/// <summary>
		/// Ist die Aktion am Laufen?
		/// </summary>
		private bool isRunning;
		/// <summary>
		/// Aktionsinterface
		/// </summary>
		public ISchedulerActionInterface schedulerActionInterface;
		/// <summary>
		/// Wiederholintervall
		/// </summary>
		internal TimeSpan repeatInterval;
		/// <summary>
		/// Minimales Wiederholintervall
		/// </summary>
		internal TimeSpan minRepeatInterval;
		/// <summary>
		/// Ist die Aktion eingeschaltet?
		/// </summary>
		private bool isEnabled;
		/// <summary>
		/// Hngt die Aktion von Cross ab
		/// </summary>
		public bool DependsOnCross;

		/// <summary>
		/// Ist die Aktion geschalten
		/// </summary>
		public bool IsEnabled
		{
			get {return isEnabled;}
			set {isEnabled = value;}
		}


		/// <summary>
		/// Ist die Aktion auf Zyklisch gestellt
		/// </summary>
		public bool IsCyclic
		{
			// A zero interval makes the action one-shot: it runs once per service run.
			get {return repeatInterval != TimeSpan.Zero;}
		}

		/// <summary>
		/// Die aktuelle Zeitspanne
		/// </summary>
		public double HoursInterval
		{
			get {return repeatInterval.TotalHours;}
			// All three setters write the same field. Setting HoursInterval to 1.5 reads back as
			// 90 minutes or 5400 seconds.
			set {repeatInterval = TimeSpan.FromHours(value);}
		}
		/// <summary>
		/// Die aktuelle Zeitspanne
		/// </summary>
		public double MinutesInterval
		{
			get {return repeatInterval.TotalMinutes;}
			set {repeatInterval = TimeSpan.FromMinutes(value);}
		}
		/// <summary>
		/// Die aktuelle Zeitspanne
		/// </summary>
		public double SecondsInterval
		{
			get {return repeatInterval.TotalSeconds;}
			set {repeatInterval = TimeSpan.FromSeconds(value);}
		}
		/// <summary>
		/// Typ der Aktion
		/// </summary>
		public SchedulerActionType ActionType
		{
			get {return actionType;}
		}

		/// <summary>
		/// Konstruktor
		/// </summary>
		/// <param name="type">Typ der Schedulerklasse</param>
		/// <param name="schedulerActionInterface">Aktionsinterface</param>
		/// <param name="acd">Konfigurationsdaten, oder null</param>
		public SchedulerActionData(Type type, ISchedulerActionInterface schedulerActionInterface, SchedulerActionConfigurationData acd)
		{
			this.schedulerActionInterface = schedulerActionInterface;
			actionTypeName = type.FullName;
			actionAssemblyName = type.Assembly.Location;
			// Binds ExecuteAction on the given instance by name. CreateDelegate throws if no
			// matching void, parameterless method exists, and then the callers skip this action.
			executeActionDelegate = (ExecuteActionDelegate)Delegate.CreateDelegate(typeof(ExecuteActionDelegate), schedulerActionInterface, "ExecuteAction");
			// Ids come from a per-process counter and start again at 1 on each service start. An
			// ActionId stored in the file is not reused, and ids follow load order.
			Id = globalId++;
			lastExecutionTime = DateTime.MinValue;

			// With data given, the action receives it. Otherwise the action's own defaults are
			// read, and these must not be null, because the lines below dereference them.
			if(acd != null)
				// Konfigurationsdaten setzen
				schedulerActionInterface.ConfigurationData = acd;
			else
				// Konfigurationsdaten holen
				acd = schedulerActionInterface.ConfigurationData;

			DependsOnCross = acd.DependsOnCross;
			minRepeatInterval = acd.MinRepeatInterval;
			actionType = acd.ActionType;
			// Variable zuweisen
			Name = acd.ActionName;
			Description = acd.ActionDescription;
			isEnabled = acd.IsActionEnabled;
			repeatInterval = acd.RepeatInterval;
			firstTimeToExecute = acd.FirstTimeToExecute;
			PrivateConfigurationData = acd.PrivateConfigurationData;
		}

		/// <summary>
		/// Konstruktor ohne Konfigurationsdaten
		/// </summary>
		public SchedulerActionData(Type type, ISchedulerActionInterface schedulerActionInterface) : this(type, schedulerActionInterface, null)
		{
		}

		/// <summary>
		/// Die Aktion ausfhren
		/// </summary>
		/// <param name="now">Zeitpunkt zu dem die Aktion angestoen wurde</param>
		public void Execute(DateTime now)
		{
			// Skips disabled actions and an action whose previous start has not finished yet,
			// because starts can come from several threads.
			if(!isEnabled || isRunning)
				return;
			// A one-shot action that has already succeeded is not run again.
			if(repeatInterval == TimeSpan.Zero && lastExecutionTime != DateTime.MinValue)
				return;

			isRunning = true;

			// The test is strict. With a 10-minute interval and a last run at 12:00:00, a call at
			// 12:10:00 is skipped and one at 12:10:05 runs. MinValue makes the first call always
			// run.
			if(now - lastExecutionTime > repeatInterval)
				try 
				{
					executeActionDelegate();
					// Only a successful run is recorded, so a failing action is retried on the
					// next call.
					lastExecutionTime = now;
				}
				catch(Exception)
				{
				}
			// Reached on failure too, because the exception is caught above.
			isRunning = false;
		}

		/// <summary>
		/// Daten fr die Konfiguration holen
		/// </summary>
		public SchedulerActionConfigurationData GetActionConfigData()
		{
			// Ein Objekt erzeugen, wo die Daten der Scheduleraktion gespeichert werden knnen
			SchedulerActionConfigurationData actionConfigurationData = new SchedulerActionConfigurationData();

			// Die einzelnen Daten zuweisen
			actionConfigurationData.ActionName = Name;
			actionConfigurationData.ActionDescription = Description;
			actionConfigurationData.ActionType = ActionType;
			actionConfigurationData.ActionId = Id;
			actionConfigurationData.DependsOnCross = DependsOnCross;
			actionConfigurationData.ActionAssemblyName = actionAssemblyName;
			actionConfigurationData.ActionTypeName = actionTypeName;
			actionConfigurationData.IsActionEnabled = isEnabled;
			actionConfigurationData.MinRepeatInterval = minRepeatInterval;
			actionConfigurationData.RepeatInterval = repeatInterval;
			actionConfigurationData.LastExecutionTime = lastExecutionTime;
			actionConfigurationData.FirstTimeToExecute = firstTimeToExecute;
			actionConfigurationData.PrivateConfigurationData = PrivateConfigurationData;
			actionConfigurationData.ConfigurationInterface = null;

			return actionConfigurationData;
		}

		/// <summary>
		/// Die Konfigurationsdaten in ein Scheduleraktionsobjekt bertragen
		/// </summary>
		public static SchedulerActionData ChangeAction(SchedulerActionData aData, SchedulerActionConfigurationData acData)
		{
			aData.Name = acData.ActionName;
			aData.Description = acData.ActionDescription;
			aData.IsEnabled = acData.IsActionEnabled;
			aData.DependsOnCross = acData.DependsOnCross;
			aData.firstTimeToExecute = acData.FirstTimeToExecute;
			aData.repeatInterval = acData.RepeatInterval;
			aData.PrivateConfigurationData = acData.PrivateConfigurationData;

			// The action object also receives the complete new data, including fields not copied
			// above.
			aData.schedulerActionInterface.ConfigurationData = acData;
			return aData;
		}
	}
}
