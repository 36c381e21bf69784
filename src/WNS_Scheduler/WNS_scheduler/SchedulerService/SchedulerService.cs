namespace BelneVel.WNS_Scheduler
{
	using System;
	using System.Collections;
	using System.Diagnostics;
	using System.IO;
	using System.Reflection;
	using System.Runtime.Remoting;
	using System.ServiceProcess;
	using System.Threading;
	using System.Xml;
	using System.Xml.Serialization;
    using BelneVel.WNS_SchedulerRemoting;
	
	/// <summary>
	/// Der Scheduler
	/// </summary>
	public class SchedulerService : ServiceBase, ISchedulerService
	{
		/// <summary>
		/// Konfigurationsdateiname
		/// </summary>
		private static readonly string ActionsConfigurationFile = "ActionsConfigurations.Config";
		/// <summary>
		/// Intervall des Scheduler Timers
		/// </summary>
		private const uint timerInterval = 5000;

		/// <summary>
		/// Die Instanz der Klasse
		/// </summary>
		private static SchedulerService instance = null;

		/// <summary>
		/// Delegate fr die Ausfhrung
		/// </summary>
		/// <param name="timeStamp"></param>
		private delegate void SchedulerActionDelegate(DateTime timeStamp);

		/// <summary>
		/// Der Scheduler Timer
		/// </summary>
		private Timer schedulerTimer;
		/// <summary>
		/// Array der Scheduleraktionen
		/// </summary>
		private SchedulerActionData[] actions;
		/// <summary>
		/// Assemblies die Scheduleraktionen enthalten
		/// </summary>
		private string[] assemblies;
		/// <summary>
		/// Ist Cross gestartet
		/// </summary>
		private bool isCrossRunning;
		/// <summary>
		/// Der Prozess 
		/// </summary>
		private Process  crossProcess;
		/// <summary>
		/// Name des Crossprozesses
		/// </summary>
		private string crossName = "cross3";
	
		/// <summary>
		/// Konstruktor
		/// </summary>
		private SchedulerService()
		{
			// Only the first object is initialised and kept in instance. The remoting methods
			// forward to it, so they reach the loaded action list.
			if(instance == null)
			{
				InitializeComponent();
				// Konfigurationsdateiname heraussuchen den man fr die Remotingschnittstelle bentigt
				RemotingConfiguration.Configure(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);
				instance = this;
			}
		}

		/// <summary>
		/// Hauptprozedur
		/// </summary>
		static void Main()
		{
			System.ServiceProcess.ServiceBase[] ServicesToRun;
	
			ServicesToRun = new System.ServiceProcess.ServiceBase[] { new SchedulerService() };

			System.ServiceProcess.ServiceBase.Run(ServicesToRun);
		}

		/// <summary>
		/// Initialisieren des Services
		/// </summary>
		private void InitializeComponent()
		{
			ServiceName = ProjectInstaller.SchedulerServiceName;
		}

		/// <summary>
		/// Daten Bereinigung
		/// </summary>
		/// <param name="disposing"></param>
		protected override void Dispose( bool disposing )
		{
			base.Dispose( disposing );
		}

		/// <summary>
		/// OnStart-Prozedur
		/// </summary>
		/// <param name="args"></param>
        protected override void OnStart(string[] args)
        {
            // The timer is one-shot: first tick after 2 s, with no period. Each tick re-arms it,
            // so ticks never overlap.
            try
            {
                // Timer der die Aktionen zyklisch startet
                schedulerTimer = new Timer(new TimerCallback(schedulerTimer_Tick), null, 2000, Timeout.Infinite);
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry(ex.Message + "\n" + ex.StackTrace, EventLogEntryType.Error);
            }
        }

		/// <summary>
		/// OnStop-Prozedur
		/// </summary>
		protected override void OnStop()
		{
			// Stop the timer before saving so that no new tick starts during Serialize.
			if(schedulerTimer != null)
			{
				schedulerTimer.Change(Timeout.Infinite, Timeout.Infinite);
				schedulerTimer.Dispose();
			}
			// Aktionen speichern
			Serialize();
			// With the lists cleared, the next start reloads everything from the file.
			assemblies = null;
			actions = null;
		}

		/// <summary>
		/// Timerproc
		/// </summary>
		/// <param name="state"></param>
		private void schedulerTimer_Tick(object state)
		{
			try
			{
				// Timer anhalten
				if(schedulerTimer != null)
					schedulerTimer.Change(Timeout.Infinite, Timeout.Infinite);

				// The pause between ticks is measured from the end of a tick. Actions run
				// asynchronously, so a tick normally returns quickly.
				try
				{
					// Ist die Liste leer
					if(actions == null)
						GetConfiguredActions();

					// If loading throws, for example because the Actions folder is missing,
					// actions stays null. The next tick then tries loading again.
					DoActions();
				}
				finally
				{
					// Timer starten, auch nach einem Fehler
					if(schedulerTimer != null)
						schedulerTimer.Change(timerInterval, Timeout.Infinite);
				}
			}
            catch (Exception ex)
            {
                EventLog.WriteEntry(ex.Message + "\n" + ex.StackTrace, EventLogEntryType.Error);
            }

		}

		/// <summary>
		/// Custom-Commands
		/// </summary>
		/// <param name="command"></param>
		protected override void OnCustomCommand( int command)
		{
			try 
			{
				switch (command)
				{
					// Custom command codes are 128 to 255. The first call only builds the list;
					// later calls start all actions at once, outside the timer.
					case 130:
						if(actions == null)
							GetConfiguredActions();
						else
							DoActions();
						break;
				}
			}
			catch(Exception)
			{
			}
		}

        #region Actionsliste aufbauen

        /// <summary>
		/// Scheduleraktionen holen
		/// </summary>
		private void GetConfiguredActions()
		{
			// Aus Konfigurationsdatei Liste der Actionen holen
			if(!GetActionsFromConfigFile())
				// Verzeichnis durchsuchen
				GetActionFromAssemblies();
		}

		/// <summary>
		/// Liste der Aktionen aus der Konfigurationsdatei erstellen
		/// </summary>
		/// <returns>Ist eine Konfigurationsdatei vorhanden</returns>
		private bool GetActionsFromConfigFile()
		{
			// Von der Datei holen
			SchedulerActionConfigurationData[] actionConfigurations = Deserialize();
			// Wenn nichts da ist
			if(actionConfigurations == null)
				return false;
					
			// Arraylist erzeugen um spter die Anzahl der richtig dekodierten Schedulerklassen zu ermitteln
			ArrayList actionList = new ArrayList();
			// Die Assembly mit den Actions
			Assembly assembly = null;

			// Die Konfigurationsdaten des einzelnen Scheduleractions durchfragen
			foreach(SchedulerActionConfigurationData acd in actionConfigurations)
			{
				// An entry whose assembly cannot be loaded is skipped alone. If no entry yields an
				// action, the directory scan rebuilds the list and rewrites the file.
				try 
				{
					// Assembly laden
					assembly = Assembly.LoadFrom(acd.ActionAssemblyName);
				}
				catch(Exception)
				{
					assembly = null;
				}
				if(assembly != null)
				{
					// Den Typ der Schedulerklasse aus der Assembly holen
					Type actionType = assembly.GetType(acd.ActionTypeName, false, false);
					// Hat man den Typ
					if(actionType != null)
						// Hat der Typ das " Ischedulerinterface" implementiert
						if(actionType.GetInterface("ISchedulerActionInterface", true) != null)
						{
							// Ein Objekt erzeugen
							try 
							{
								// Den leeren Konstruktor holen
								ConstructorInfo constructorInfo = actionType.GetConstructor(Type.EmptyTypes);
								// Ein Objekte erzeugen
								Object obj = constructorInfo.Invoke(null);
								// In die Liste schreiben
								actionList.Add(new SchedulerActionData(actionType, (ISchedulerActionInterface)obj, acd));
							}
							catch(Exception)
							{
							}
						}
				}
			}
			// Array erzeugen in der Groe der Arraylist
			actions = new SchedulerActionData[actionList.Count];
			// In das Array kopiren
			actionList.CopyTo(actions);
			// Gibt es berhaupt Actions
			return (actions.GetLength(0) == 0 ? false : true);
		}

		/// <summary>
		/// Liste der Scheduleraktionen im Service-Verzeichnis erstellen
		/// </summary>
		private void GetActionFromAssemblies()
		{
			// Namen der Dateien holen
			BuildListOfAssemblies();
			// Liste der zur Verfgung stehenden Scheduleraktionen erstellen
			BuildListOfActions();
		}

		/// <summary>
		/// Liste der Assemblies erzeugen
		/// </summary>
		private void BuildListOfAssemblies()
		{
			// Scans the Actions folder next to the service executable. Every file is taken; files
			// that are not assemblies fail to load and are skipped.
			string actionDirectoryName = Path.GetDirectoryName(GetType().Assembly.Location);
			actionDirectoryName = actionDirectoryName + Path.DirectorySeparatorChar + "Actions";
			DirectoryInfo directoryInfo = new DirectoryInfo(actionDirectoryName);
			FileInfo[] assemblyFiles = directoryInfo.GetFiles();
			ArrayList assemblyList = new ArrayList();
			foreach(FileInfo fi in assemblyFiles)
			{
				assemblyList.Add(fi.FullName);
			}

			assemblies = new string[assemblyList.Count];
			assemblyList.CopyTo(assemblies);
		}

		/// <summary>
		/// Liste der Scheduleraktionen im Service-Verzeichnis erstellen
		/// </summary>
		private void BuildListOfActions()
		{
			// Gibt es berhaupt Assemblies mit Actions
			if(assemblies == null)
				return;

			// Arraylist erzeugen um spter die Anzahl der richtig dekodierten Schedulerklassen zu ermitteln
			ArrayList actionList = new ArrayList();
			// Die Assembly mit den Actions
			Assembly assembly = null;
		
			foreach(string schedulerFileName in assemblies)
			{
				try 
				{
					// Assembly laden
					assembly = Assembly.LoadFrom(schedulerFileName);
				}
				catch(Exception)
				{
					assembly = null;
				}
				if(assembly != null)
				{
					// Die Klassen der Assembly, ohne die nicht ladbaren
					Type[] actionTypes;
					try
					{
						actionTypes = assembly.GetTypes();
					}
					catch(ReflectionTypeLoadException ex)
					{
						// Types holds null for each type that could not be loaded, hence the null
						// test below.
						actionTypes = ex.Types;
					}
					// A type without a parameterless constructor gets null from GetConstructor.
					// Invoking it throws, and the type is skipped.
					foreach(Type actionType in actionTypes)
					{
						// Ist das interface vorhanden
						if(actionType != null && actionType.GetInterface("ISchedulerActionInterface", true) != null)
						{
							// Ein Objekt erzeugen
							try 
							{
								// Den leeren Konstruktor holen
								ConstructorInfo constructorInfo = actionType.GetConstructor(Type.EmptyTypes);
								// Ein Objekte erzeugen
								Object obj = constructorInfo.Invoke(null);
								// In die Liste schreiben
								actionList.Add(new SchedulerActionData(actionType, (ISchedulerActionInterface)obj));
							}
							catch(Exception)
							{
							}
						}
					}
				}
			}
			// Array erzeugen in der Groe der Arraylist
			actions = new SchedulerActionData[actionList.Count];
			// In das Array kopiren
			actionList.CopyTo(actions);
			// Aktionsliste speichern
			Serialize();
		}

		#endregion

		#region Konfiguration
		/// <summary>
		/// Den Dateinamen mit Verzeichnis
		/// </summary>
		private string GetFullActionsConfigurationFile()
		{
			return Path.GetDirectoryName(GetType().Assembly.Location) + Path.DirectorySeparatorChar + ActionsConfigurationFile;
		}

		/// <summary>
		/// Speichern der Actions
		/// </summary>
		private void Serialize()
		{
			// Haben wir Actions?
			if(actions == null)
				return;

			// Shares its lock with DoActions and ApplyChangesToAction. GetActionsForConfiguration
			// takes the same lock again, which Monitor allows on one thread.
			lock(actions.SyncRoot)
				{
				// Den Namen heraussuchen
				string actionFileName = GetFullActionsConfigurationFile();
				// Wenn vorhanden erst lschen
				if(File.Exists(actionFileName))
					File.Delete(actionFileName);
				// The old file is already deleted. A failed write leaves no file or a partial one,
				// and the next load then falls back to scanning the Actions folder.
				try 
				{
					// Datenausgabe definieren
					using(TextWriter writer = new StreamWriter(actionFileName))
					{
						// Xmlseralizer erzeugen
						XmlSerializer serializer = new XmlSerializer(typeof(SchedulerActionConfigurationData[]));
						// Jetzt kann die Actionsliste gespeichert werden
						serializer.Serialize(writer, GetActionsForConfiguration());
					}
				}
				catch(Exception){}
			}
		}

		/// <summary>
		/// Daten laden
		/// </summary>
		private SchedulerActionConfigurationData[] Deserialize()
		{
			// Die Daten zurckgeben
			SchedulerActionConfigurationData[] schedulerActionsConfigurationData = null;
			// Name fr die Datei holen
			string actionFileName = GetFullActionsConfigurationFile();
			// Xmltextreader
			XmlTextReader xmlReader = new XmlTextReader(actionFileName);
			// DTDs are rejected and no external resources are resolved while reading.
			xmlReader.DtdProcessing = DtdProcessing.Prohibit;
			xmlReader.XmlResolver = null;
			// A missing file or invalid XML throws inside this block and yields null.
			try 
			{
				// Xmlseralizer erzeugen
				XmlSerializer serializer = new XmlSerializer(typeof(SchedulerActionConfigurationData[]));
				// Jetzt die Daten laden
				schedulerActionsConfigurationData = serializer.Deserialize(xmlReader) as SchedulerActionConfigurationData[];
			} 
			catch(Exception)
			{
			}
			finally 
			{
				xmlReader.Close();
			}
			return schedulerActionsConfigurationData;
		}

		#endregion

		#region ausfhren einer Scheduleraktion

		/// <summary>
		/// Planer starten
		/// </summary>
		private void DoActions()
		{
			// Haben wir Actions?
			if(actions == null)
				return;
			
			// Gibt es den Prozess noch?
			if(!isCrossRunning)
				CheckIfCrossIsRunning();

			// Each action starts on a thread-pool thread, and the loop does not wait for any of
			// them. Overlap with a still-running action is stopped by Execute itself.
			lock(actions.SyncRoot)
				{
				// EventDelegate
				SchedulerActionDelegate actionDelegate;
				// Die Actions nacheinander ausfhren
				foreach(SchedulerActionData actionData in actions)
				{
					// Wenn die Aktion von Landalia abhngt, dann ist sie nur wenn Cross luft
					if(!actionData.DependsOnCross || isCrossRunning)
					{
						// An action marked DependsOnCross starts only while the cross process
						// counts as running.
						actionDelegate = new SchedulerActionDelegate(actionData.Execute);
						actionDelegate.BeginInvoke(DateTime.Now, null, null);
					}
				}
			}
		}

		/// <summary>
		/// Ist der Cross-Prozess vorhanden
		/// </summary>
		private void CheckCrossState()
		{
			try 
			{
				if(crossProcess == null)
				{	// Gibt es den Prozess
					Process[] crossProcesses = Process.GetProcessesByName(crossName);
					if(crossProcesses.Length == 0)
						return;

					crossProcess = crossProcesses[0];
				}
				// Gibt es den Prozess noch?
				if(!crossProcess.Responding)
				{
					isCrossRunning = false;
					crossProcess = null;
				}
				else
					isCrossRunning = true;
			}
			catch(Exception){}
		}

		/// <summary>
		/// Ist der Cross-Prozess vorhanden
		/// </summary>
		private void CheckIfCrossIsRunning()
		{
			try 
			{
				// Only called while no process is known. After a hit, the Exited handler alone
				// clears the state, and this method is skipped until then.
				if(crossProcess == null)
				{	// Gibt es den Prozess
					// With several processes of that name, the first one returned is taken.
					Process[] crossProcesses = Process.GetProcessesByName(crossName);
					if(crossProcesses.Length == 0)
						return;

					crossProcess = crossProcesses[0];
				}
				// Eventhandling 
				crossProcess.EnableRaisingEvents = true;
				// Eventhandler zuweisen
				crossProcess.Exited += new EventHandler(OnCrossExited);
				isCrossRunning = true;
			}
			catch(Exception)
			{
				crossProcess = null;
				isCrossRunning = false;
			}
		}

		/// <summary>
		/// Exit-Ereignis des Crossprozesses
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="ea"></param>
		private void OnCrossExited(object sender, EventArgs ea)
		{
			// Raised on another thread; the next DoActions call searches again.
			crossProcess = null;
			isCrossRunning = false;
		}
		#endregion

		#region Remotingschnittstelle
		/// <summary>
		/// Die Daten zurckgeben die fr die Konfiguration bentigt werden
		/// </summary>
		private SchedulerActionConfigurationData[] GetActionsForConfiguration()
		{	// Haben wir Actions
			// Returns an empty array rather than null, so callers and the serializer always get an
			// array.
			if(actions == null)
				return new SchedulerActionConfigurationData[0];
			// etwas absichern
			lock(actions.SyncRoot)
				{
				// Array fr die Konfigurationsdaten
				SchedulerActionConfigurationData[] actionsConfigurationData = new SchedulerActionConfigurationData[actions.GetLength(0)];
				// Entries keep the order of actions.
				for(int i = 0; i < actions.GetLength(0); i++)
				{	// Eine Action holen
					SchedulerActionData actionData = (SchedulerActionData)actions.GetValue(i);
					// Die Daten fr das Zeitmanagement setzen
					actionsConfigurationData.SetValue(actionData.GetActionConfigData(), i);
				}
				// Daten zurckgeben
				return actionsConfigurationData;
			}
		}

		/// <summary>
		/// Action ndern
		/// </summary>
		/// <param name="actionConfigurationData"></param>
        public void ApplyChangesToAction(SchedulerActionConfigurationData actionConfigurationData)
        {
            // etwas absichern
            lock (actions.SyncRoot)
            {
                for (int i = 0; i < actions.GetLength(0); i++)
                {
                    // Eine Action holen
                    SchedulerActionData actionData = (SchedulerActionData)actions.GetValue(i);
                    // An Id with no match changes nothing, but the file is still rewritten below.
                    if ((actionData != null) && actionConfigurationData.ActionId == actionData.Id)
                    {
                        // Die einzelnen Werte hinterlegen
                        actions.SetValue(SchedulerActionData.ChangeAction(actionData, actionConfigurationData), i);
                        break;
                    }
                }
            }
            // Aktionsliste speichern
            Serialize();
        }

        /// <summary>
        /// Wird vom Remoteobjekt aufgerufen
        /// </summary>
        /// <param name="actionConfigurationData"></param>
        public void ChangeAction(SchedulerActionConfigurationData actionConfigurationData)
        {
            // Das interface implementieren das mu so sein
            instance.ApplyChangesToAction(actionConfigurationData);
        }

        /// <summary>
        /// Gibt die Daten aller Scheduleractions zurck
        /// </summary>
        public SchedulerActionConfigurationData[] GetActions()
        {
            // Forwards to the first instance, which holds the action list.
            return instance.GetActionsForConfiguration();
        }

        #endregion

	}
}
