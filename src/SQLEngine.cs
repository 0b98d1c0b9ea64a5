// used Namespaces
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Threading;
using System.Security.Principal;
using System.Text;
using System.Diagnostics;

using EvtMgrs;
using Monitorop.MonitorData;
using Monitorop;
using DLibCommon;
using DLibCommon.Interfaces;
using DLibCommon.Row;
using DLibConnector;
using Logic;
using selmcrmi.SQLServerAudit;
using selmcrmi.DataStructure;
using selmcrmi.DbStructure;
using selmcrmi;
using selmcrmi.Performance;

namespace SQLCollector
{
	/// <summary>
	/// Runs the audit scan for the one SQL Server named in SqlOrder. Each round reloads settings,
	/// opens a trace reader, filters the events it reads, and fills rows in packets. Each packet
	/// goes to LogicProcessor.ProcessEventsAsync, while progress and errors are reported through
	/// MonitorDataManager. Counters and the database maps live on the instance, so one engine
	/// serves one server at a time.
	/// </summary>
	public class SQLEngine
	{
		#region Constants

		/// <summary>
		/// Serves as both the number of rows requested for each packet and the modulus that picks a
		/// row slot and decides when a packet is full. Changing it changes both together.
		/// </summary>
		public const int RowsInAPacket = 500;

		#endregion

		#region Private Members
		/// <summary>
		/// Maps each upper-cased database name to its id, stored as a boxed Int32. It is rebuilt on
		/// every FillExistingDatabases call and also carries the extra integer key 0 mapped to
		/// "N/A".
		/// </summary>
		private Hashtable existingDatabases = null;
		/// <summary>
		/// Maps a database id (boxed Int32) to a name. It lists every database on the server unless
		/// database-only scanning narrows it to the configured names. It is written under
		/// lock(this) and serves both the database filter and the name lookup for logged rows.
		/// </summary>
		private Hashtable databasesToProcess = null;

		/// <summary>
		/// Time stamp set each time StartSQLScan finishes a settings reload.
		/// </summary>
		private DateTime lastCRMIChange = DateTime.Now;

		/// <summary>
		/// Starts as "SQL Server" and is replaced in the constructor by the first log table's name.
		/// It becomes the LogName of every monitor message.
		/// </summary>
		private string sqlAuditLogName = "SQL Server";
        /// <summary>
        /// Built from the group's NormalOperationTime on each successful settings reload. It is
        /// indexed by [day, hour] and stays null until the first reload succeeds.
        /// </summary>
        private NormalOpTimeEncoder normalOpTimeEncoder = null;
		#endregion

		#region Public Functions

		/// <summary>
		/// Resets the public state and keeps the collector, then reads the audit log table name.
		/// SqlOrder is left null, so the caller must assign it before StartSQLScan, which rejects a
		/// null order.
		/// </summary>
		public SQLEngine(SQLCollector esmCollector)
		{
			// These explicit defaults make a new engine start with zero counters and no reader.
			// Collector is overwritten by the argument just below.
			Collector = null;
			EventsIgnored = 0;
			EventsProcessed = 0;
			SqlOrder = null;
			StopScanning = false;
			TraceServerReader = null;

			// Parameters
			Collector = esmCollector;

			// get actual table name
			List<LogTableInfo> tables = DbStructureInfo.GetLogTablesInfo(LogType.SQLServerAudit);
			// Only the first returned table is used. An empty list makes the List indexer throw
			// ArgumentOutOfRangeException out of the constructor.
			this.sqlAuditLogName = tables[0].LogName;
			LANDETROLog.LogInfo("table name {0}", this.sqlAuditLogName);
		}

		/// <summary>
		/// Builds one monitor Message, resolves its text, formats it with param and queues it.
		/// Machine falls back to "N/A" while no order is set. If formatting fails the message is
		/// dropped, so callers get no error back.
		/// </summary>
		public void SendToMonitor(string messageID, MessageType importanceLevel, params object[] param)
		{
			string msg;
			Message monMessage = new Message();
			monMessage.JobId = "N/A";
			monMessage.LogName = this.sqlAuditLogName;
			monMessage.Machine = 
				(this.SqlOrder != null) ? this.SqlOrder.sqlServer : "N/A" ;
			// Ids containing "IDS_" are resource keys. Any other text, such as exception messages,
			// is used as the format string itself, its braces escaped so that it reads as written.
			if (messageID.Contains("IDS_"))
			{
                // Resource ids are looked up in the collector's string table. The text found there
                // is the format string that param fills in.
                msg = this.Collector.ResStrings.GetString(messageID);
			}
			else
			{
				// For example, the exception text "bad {token}" becomes "bad {{token}}". Format
				// then prints it unchanged, and any param values have no placeholder to fill.
				msg = messageID.Replace("{", "{{").Replace("}", "}}");
			}

			try
			{
				// String.Format throws when the text names a placeholder beyond param, for example
				// "{2}" with one argument. It also throws when the resource lookup returned null.
				// Both cases land in the catch below.
				monMessage.MessageText = String.Format(msg, param);
				LANDETROLog.LogInfo("notification message {0} - {1}", monMessage.MessageText, msg);
			}
			catch (Exception err)
			{
				LANDETROLog.LogWarning("Failed to compose notification message {0}", err.Message);
                // No notification is queued for a message whose text could not be built.
                return;
			}

			monMessage.TimeStamp = DateTime.Now;
			monMessage.Type = importanceLevel;
			monMessage.Source = MessageSource.SQLCollector;

            MonitorDataManager.AddNotificationObject(monMessage);
		}

		/// <summary>
		/// Checks the order first. It then repeats rounds until StopScanning or the collector's
		/// StopListening is set: reload settings, initialise the tracer, register this engine, read
		/// events, then close the reader and unregister. A failed initialisation starts a new round
		/// at once, settings reload included.
		/// </summary>
		public void StartSQLScan()
		{
			#region check parameters

			// These checks run before the try block, so the rest of the method may rely on
			// SqlOrder, Collector and ExtendedMappings being set.
			if (SqlOrder == null || Collector == null || Collector.ExtendedMappings == null)
			{
				LANDETROLog.LogError("Invalid sql order settings. No scan will be performed");
				SendToMonitor("IDS_SQL_INIT_FAILED", MessageType.Error, "N/A");
				return;
			}

			if (SqlOrder.esmInstanceID.Length == 0)
			{
				LANDETROLog.LogError("ESM instance not set; aborting operation");
				SendToMonitor("IDS_SQL_INIT_FAILED", MessageType.Error, this.SqlOrder.sqlServer);
				return;
			}

			if (SqlOrder.sqlServer.Length == 0)
			{
				LANDETROLog.LogError("SQL server instance not set; aborting operation");
				SendToMonitor("IDS_SQL_INIT_FAILED", MessageType.Error, this.SqlOrder.sqlServer);
				return;
			}

			#endregion

			try
			{
				// Both flags are re-read at the top of every round, so setting either one ends
				// scanning after the current ReadSQLEvents call returns.
				while (!this.StopScanning && !this.Collector.StopListening)
				{
					// The reload sets StopScanning when the server or its group is missing or
					// disabled. The check right after stops the loop before any reader is opened.
					GetSettingsFromCRMI();
					this.lastCRMIChange = DateTime.Now;
					LANDETROLog.LogInfo("Settings read from CRMI for server {0}", this.SqlOrder.sqlServer);
					if (this.StopScanning)
					{
						LANDETROLog.LogInfo("Scan on server {0} ended after {1} events processed, {2} events ignored",
							this.SqlOrder.sqlServer,
							this.EventsProcessed,
							this.EventsIgnored);

						SendToMonitor("IDS_SQL_SCAN_STOPPED_WITH_DETAILS", 
							MessageType.Information, 
							this.SqlOrder.sqlServer, 
							this.EventsProcessed, 
							this.EventsIgnored);

						break;
					}

					LANDETROLog.LogInfo("Initialize Trace Server");

					// InitTracer catches its own errors and returns false. A connection failure
					// therefore leads to another round, not out of the method.
					if (InitTracer())
					{
						LANDETROLog.LogInfo("Trace Server initialized");
						// Monitor.Enter with ref lockTaken lets the finally release the lock only
						// if it was actually acquired.
						bool lockTaken = false;
						try
						{
							// The key is the upper-cased server name, so "sql01" and "SQL01" share
							// one entry. The engine registers only while its reader is open, and
							// the ContainsKey check leaves an existing entry for that name in
							// place.
							Monitor.Enter(Collector.RunningCollectors, ref lockTaken);

							if (this.TraceServerReader != null && this.TraceServerReader.IsClosed == false)
							{
								if (!Collector.RunningCollectors.ContainsKey(SqlOrder.sqlServer.ToUpperInvariant()))
								{
									Collector.RunningCollectors.Add(SqlOrder.sqlServer.ToUpperInvariant(), this);
								}
							}
						}
						finally { if (lockTaken) Monitor.Exit(Collector.RunningCollectors); }
						LANDETROLog.LogInfo("Scan initialized for server {0}", this.SqlOrder.sqlServer);
						SendToMonitor("IDS_SQL_SCAN_STARTED_ON_SERVER", MessageType.Information, this.SqlOrder.sqlServer);

						// Returns when the reader runs out of events, when StopScanning is set, or
						// after an error that it has already logged and reported.
						ReadSQLEvents();

						LANDETROLog.LogInfo("Closing SQL reader ...");
						lockTaken = false;
						try
						{
							// The same lock guards the close. The entry is removed only when the
							// reader was still open at this point.
							Monitor.Enter(Collector.RunningCollectors, ref lockTaken);

							if (this.TraceServerReader != null && this.TraceServerReader.IsClosed == false)
							{
								this.TraceServerReader.Close();
								Collector.RunningCollectors.Remove(SqlOrder.sqlServer.ToUpperInvariant());
							}
						}
						finally { if (lockTaken) Monitor.Exit(Collector.RunningCollectors); }
						LANDETROLog.LogInfo("SQL reader object closed");
					}
					else
					{
						// Nothing is closed or registered here. The loop goes around again and
						// reloads settings before it retries.
						LANDETROLog.LogInfo("Trace Server failed to initialize! Trying to re-connect!");
					}
				}
			}
			catch (Exception err)
			{
				// An exception escaping a round ends scanning for this server entirely, because
				// the catch lies outside the loop.
				LANDETROLog.LogError("Unexpected error scanning SQL Server {0}, error: {1}, internal {2} ",
					(this.SqlOrder != null) ? this.SqlOrder.sqlServer : String.Empty,
					err.Message,
					(err.InnerException != null) ? err.InnerException.Message : String.Empty);
			}
		}


		#endregion

		#region private functions
        /// <summary>
        /// Connects with the same authentication choice as the order and reads sysdatabases. From
        /// it the method rebuilds existingDatabases (name to id) and databasesToProcess (id to
        /// name) for every database. If database-only scanning is on, it then narrows
        /// databasesToProcess to the configured names. It is called after settings reload, after
        /// tracer initialisation, and when a new database is seen in the trace.
        /// </summary>
        private void FillExistingDatabases()
        {
            SqlConnection connection = null;
            try
            {
				LANDETROLog.LogInfo("Getting remote info...");

                SqlConnectionStringBuilder connectionBuilder = new SqlConnectionStringBuilder();
                // Integrated security is used exactly when SQL authentication is off. User name
                // and password are set only for SQL authentication.
                connectionBuilder.IntegratedSecurity = !this.SqlOrder.useSQLAuthentication;
                connectionBuilder.DataSource = this.SqlOrder.sqlServer;

                if(this.SqlOrder.useSQLAuthentication)
                {
                    connectionBuilder.UserID = this.SqlOrder.userName;
                    connectionBuilder.Password = this.SqlOrder.password;
                }

                connection = new SqlConnection(connectionBuilder.ConnectionString);
                connection.Open();
                // Rows are read positionally: column 0 as the database name and column 1 as a
                // 16-bit id.
                SqlCommand object_cmd = new SqlCommand("SELECT * FROM sysdatabases", connection);
                SqlDataReader object_reader = object_cmd.ExecuteReader();

                if (this.existingDatabases == null)
                {
                    this.existingDatabases = new Hashtable();
                }
                else
                {
                    this.existingDatabases.Clear();
                }
                // One value buffer is reused for every row, sized by the reader's column count.
                Object[] fieldValues = new Object[object_reader.FieldCount];

                lock (this)
                {
                    if (this.databasesToProcess == null)
                    {
                        this.databasesToProcess = new Hashtable();
                    }
                    else
                    {
                        this.databasesToProcess.Clear();
                    }
                }

                while (object_reader.Read())
                {
                    // The id arrives boxed as Int16. It is unboxed as Int16 and then widened,
                    // because unboxing a boxed Int16 straight to Int32 throws
                    // InvalidCastException. Hashtable.Add throws if two names are equal after
                    // upper-casing.
                    object_reader.GetValues(fieldValues);

                    //adaug in existingDatabases numele si idul bazei de date
                    this.existingDatabases.Add(((String)fieldValues[0]).ToUpperInvariant(), (Int32)(Int16)fieldValues[1]);

                    lock (this)
                    {
                        // Every database goes in here first. The name lookup during row logging
                        // can therefore resolve any id, even when no narrowing follows.
                        this.databasesToProcess.Add((Int32)(Int16)fieldValues[1], (String)fieldValues[0]);
                    }

                    LANDETROLog.LogInfo("Found db {0}, id {1}", fieldValues[0],
                                                fieldValues[1]);
                }



                // Name keys are strings, so the integer key 0 is never present after the rebuild,
                // and this check always adds 0 mapped to "N/A".
                if (!this.existingDatabases.ContainsKey(0))
                {
                    this.existingDatabases.Add(0, "N/A");
                }

				LANDETROLog.LogInfo("Remote info retrieved");

				// add here the database to be processed
				connection.Close();
                // Narrowing works only on existingDatabases, after the connection has been closed.
                // When scanDatabaseEvents is false, databasesToProcess keeps every database found
                // above.
                lock (this)
                {
                    // For example, databasesToScan {"Sales", "Old"} on a server where only SALES
                    // exists with id 7 yields {7: "Sales"}. Names missing on the server are
                    // skipped quietly. The stored name keeps its configured case.
                    if (this.SqlOrder.scanDatabaseEvents)
                    {

						LANDETROLog.LogInfo("Determining databases to be processed..");

                        if (this.databasesToProcess == null)
                        {
                            this.databasesToProcess = new Hashtable();
                        }
                        else
                        {
                            this.databasesToProcess.Clear();
                        }

                        foreach (String dbName in this.SqlOrder.databasesToScan)
                        {
                            //cauta in existingDatabases denumirea db(dbName) si o adauga pe this.databasesToProcess
                            if (this.existingDatabases.ContainsKey(dbName.ToUpperInvariant()))
                            {
                                // The value stored is the boxed Int32 id from existingDatabases.
                                // The scan loop looks it up with a boxed Int32, and Hashtable only
                                // matches keys of the same type.
                                this.databasesToProcess.Add(this.existingDatabases[dbName.ToUpperInvariant()], dbName);

                                LANDETROLog.LogInfo("Found databases to be processed {0}, id {1}", dbName, this.existingDatabases[dbName.ToUpperInvariant()]);
                            }
                        }

                    	LANDETROLog.LogInfo("Finished getting the databases to be scanned");
					}
                }
            }
            catch (Exception err)
            {
                // An error part-way through leaves both maps holding whatever was added before it.
                // Callers carry on with those maps, since nothing is rethrown.
                LANDETROLog.LogInfo("Process private memory level: {0}, virtual memory level: {1}",
                   Process.GetCurrentProcess().PrivateMemorySize64.ToString(),
                   Process.GetCurrentProcess().VirtualMemorySize64.ToString());

                LANDETROLog.LogError("Error getting remote information {0}, {1}",
                err.Message,
                (err.InnerException != null) ? err.InnerException.Message : String.Empty);

                SendToMonitor("IDS_SQL_CRITICAL_ERROR_ENCOUNTERED", MessageType.Error, err.Message);
                if (connection != null) connection.Close();
            }
        }

		/// <summary>
		/// get crmi changes
		/// </summary>
		private void GetSettingsFromCRMI()
		{
			// Loads the audit settings and applies the entry for this server and its group to
			// SqlOrder: archive mode, databases to scan, event filters and credentials. If the
			// settings load as null, SqlOrder keeps its previous values and scanning continues.
			try
			{
				LANDETROLog.LogInfo("Reading CRMI configuration for sql server {0}...",
					(this.SqlOrder != null) ? this.SqlOrder.sqlServer : String.Empty);

                SQLServerAuditSettings settings = SQLServerAuditSettingsMgr.LoadSettings();

                if (settings != null)
                {
                    // Both the server entry and its group must exist and be enabled. Otherwise
                    // StopScanning is set and SqlOrder is left untouched.
                    SQLServerInfo serverInfo = settings.LookupServerByName(this.SqlOrder.sqlServer);
                    if (serverInfo != null && serverInfo.Enabled)
                    {
                        SQLGroupInfo groupInfo = settings.LookupGroupByServerName(serverInfo.Name);

                        if (groupInfo != null && groupInfo.Enabled)
                        {
							// The work-hours encoder is rebuilt from the group on every successful
							// reload.
							normalOpTimeEncoder = new NormalOpTimeEncoder(groupInfo.NormalOperationTime);

							// When InheritProcessing is set, the group's ArchiveAll decides
							// archiveOnly; otherwise the server's own value does.
							this.SqlOrder.archiveOnly =
								serverInfo.InheritProcessing ? groupInfo.ArchiveAll : serverInfo.ArchiveAll;

							// The database list is cleared and refilled with the names marked
							// ScanEnabled before FillExistingDatabases, which reads it.
							// FillExistingDatabases also reads scanDatabaseEvents, which is
							// assigned only further down, so this call narrows with the value from
							// before the reload. InitTracer calls it again later in the round with
							// the new value.
							this.SqlOrder.databasesToScan.Clear();

							foreach (SQLDatabaseInfo dbInfo in serverInfo.Databases)
							{
								if (dbInfo.ScanEnabled == true)
								{
									this.SqlOrder.databasesToScan.Add(dbInfo.Name);
								}
							}
							FillExistingDatabases();


							// With server-level settings, the server's flags are used directly.
							// Inheriting from the group turns database-only scanning off and takes
							// ProcessAllEvents from the group.
							if (!serverInfo.InheritSettings)
							{
								this.SqlOrder.scanDatabaseEvents = serverInfo.ProcessSelectedDatabasesEventsOnly;
								this.SqlOrder.scanAllEvents = serverInfo.ProcessAllEvents;
							}
							else
							{
								this.SqlOrder.scanDatabaseEvents = false;
								this.SqlOrder.scanAllEvents = groupInfo.ProcessAllEvents;
								LANDETROLog.LogInfo("Inherited settings 2, process all events: {0}", this.SqlOrder.scanAllEvents ? "true" : "false");
							}

							// A change of authentication mode is only logged here. The new mode is
							// still stored below and used at the next InitTracer.
							if (this.SqlOrder.useSQLAuthentication != (serverInfo.InheritCredentials ?
								groupInfo.SqlServerAuth : serverInfo.SQLServerAuth))
							{
								//this flag cant be changed on the fly
								LANDETROLog.LogWarning("Read crmi settings failed!");
							}

							LANDETROLog.LogInfo("Security settings check. Old {0}, New {1}", this.SqlOrder.scanSecurityOnly,
								serverInfo.ProcessSecurityEventsOnly);
							// The security-only flag picks the trace profile in InitTracer. A
							// change is logged here and takes effect when the next reader is
							// opened.
							if (this.SqlOrder.scanSecurityOnly != (serverInfo.InheritSettings ?
								groupInfo.ProcessSecurityEventsOnly : serverInfo.ProcessSecurityEventsOnly))
							{
								LANDETROLog.LogInfo("Security scan settings changed. Scan will reset");
							}

							this.SqlOrder.scanSecurityOnly = serverInfo.InheritSettings ?
								groupInfo.ProcessSecurityEventsOnly : serverInfo.ProcessSecurityEventsOnly;

							// Credentials come from the group when InheritCredentials is set,
							// otherwise from the server.
							this.SqlOrder.useSQLAuthentication = serverInfo.InheritCredentials ?
								groupInfo.SqlServerAuth : serverInfo.SQLServerAuth;

                            // User name and password are refreshed only under SQL authentication.
                            // User names are compared without regard to case, so a change of case
                            // alone is not logged, yet the stored name still takes the new case.
                            // Passwords are compared exactly.
                            if (this.SqlOrder.useSQLAuthentication)
                            {
								if ((serverInfo.InheritCredentials ? groupInfo.Username.ToUpperInvariant() : serverInfo.UserName.ToUpperInvariant()) !=
									this.SqlOrder.userName.ToUpperInvariant())
								{
									LANDETROLog.LogInfo("User changed");
									LANDETROLog.LogWarning("Read crmi settings failed!");
								}
					
								this.SqlOrder.userName = serverInfo.InheritCredentials ?
									groupInfo.Username : serverInfo.UserName;

								if ((serverInfo.InheritCredentials ? groupInfo.Password : serverInfo.Password) != this.SqlOrder.password)
								{
									LANDETROLog.LogInfo("Password changed");
									LANDETROLog.LogWarning("Read crmi settings failed!");
								}
					
								this.SqlOrder.password = serverInfo.InheritCredentials ?
									groupInfo.Password : serverInfo.Password;
							}

                        }
                        else
                        {
                            // StartSQLScan sees this flag right after the reload and stops before
                            // opening a reader.
                            LANDETROLog.LogWarning("Group info for {0} does not exist or disabled; aborting scan for this server", this.SqlOrder.sqlServer);
							this.StopScanning = true;
                            return;
                        }
                    }
                    else
                    {
                        // Same outcome as a disabled group: the server is not scanned again until
                        // a new scan starts.
                        LANDETROLog.LogWarning("Server info for {0} does not exist or disabled; aborting scan for this server", this.SqlOrder.sqlServer);
						this.StopScanning = true;
                        return;
                    }
                }
			}
			
			catch (Exception err)
			{
				// Any exception here is logged and swallowed. SqlOrder keeps whatever fields were
				// assigned before the failure, and the round goes on to InitTracer.
				LANDETROLog.LogError("Unexpected error getting CRMI changes for SQL Server {0}, err {1}, internal {2}",
					(this.SqlOrder != null) ? this.SqlOrder.sqlServer : String.Empty,
					err.Message,
					(err.InnerException != null) ? err.InnerException.Message : String.Empty);
			}
		}

		/// <summary>
		/// Builds connection details from SqlOrder and replaces TraceServerReader with a new trace
		/// reader. The reader is started with the security-only profile or the full profile, and
		/// the database maps are then refreshed. It returns false only when an exception escapes
		/// these steps, after the failure has been reported to the monitor.
		/// </summary>
		private bool InitTracer()
		{
			bool initDone = true;
			try
			{
				SqlConnectionInfo sqlServerInfo = new SqlConnectionInfo();

				sqlServerInfo.ConnectionTimeout = 30;
				sqlServerInfo.ServerName = SqlOrder.sqlServer;
				sqlServerInfo.UseIntegratedSecurity = !this.SqlOrder.useSQLAuthentication;

				this.TraceServerReader = new TraceServer();

				if (this.SqlOrder.useSQLAuthentication)
				{
					sqlServerInfo.UserName = this.SqlOrder.userName;
					sqlServerInfo.Password = this.SqlOrder.password;
				}

				LANDETROLog.LogInfo("Server {0} is initializing for scan...", this.SqlOrder.sqlServer);

				string connString = sqlServerInfo.ConnectionString;

				string logConnString = connString;
				// Masking touches only the copy that is logged; the real connection string keeps
				// the password. For example, "...;Password=pw" is logged as "...;Password=*****",
				// and any other occurrence of the same text is masked too.
				if (this.SqlOrder.useSQLAuthentication && connString != null && !String.IsNullOrEmpty(this.SqlOrder.password))
				{
					logConnString = connString.Replace(this.SqlOrder.password, "*****");
				}

				// scanSecurityOnly chooses the collector's SecurityProfilePath; otherwise
				// ProfilePath is used.
				if (this.SqlOrder.scanSecurityOnly)
				{
					LANDETROLog.LogInfo("Scan SQL using file SecurityProfilePath: {0}", this.Collector.SecurityProfilePath);
					LANDETROLog.LogInfo("ConnectionString: {0}", logConnString);

					this.TraceServerReader.InitializeAsReader(sqlServerInfo, this.Collector.SecurityProfilePath);
				}
				else
				{
					LANDETROLog.LogInfo("Scan SQL using file ProfilePath: {0}", this.Collector.ProfilePath);
					LANDETROLog.LogInfo("ConnectionString: {0}", logConnString);

					this.TraceServerReader.InitializeAsReader(sqlServerInfo, this.Collector.ProfilePath);
				}

                // FillExistingDatabases catches and reports its own errors, so a failure there
                // does not make this method return false.
                this.FillExistingDatabases();
			}
			catch (Exception err)
			{
				LANDETROLog.LogInfo("Process private memory level: {0}, virtual memory level: {1}",
					Process.GetCurrentProcess().PrivateMemorySize64.ToString(),
					Process.GetCurrentProcess().VirtualMemorySize64.ToString());

				LANDETROLog.LogError("Unexpected error init scanning on SQL Server {0}, err {1}, internal {2}",
					(this.SqlOrder != null) ? this.SqlOrder.sqlServer : String.Empty,
					err.Message,
					(err.InnerException != null) ? err.InnerException.Message : String.Empty);

                // The inner exception's text is preferred, then the outer one. Either is passed as
                // the message id and, lacking "IDS_", becomes literal text. The resource id is
                // used only when both texts are empty.
                if (err.InnerException != null && err.InnerException.Message.Length > 0)
                    SendToMonitor(err.InnerException.Message, MessageType.Error, String.Empty);
                else if (err.Message.Length > 0)
                    SendToMonitor(err.Message, MessageType.Error, String.Empty);
                else
                    SendToMonitor("IDS_SQL_INIT_FAILED", MessageType.Error, String.Empty);

				initDone = false;
			}

			return initDone;
		}

		/// <summary>
		/// Reads the first event to match the reader's field names to mapped columns. It then loops
		/// over packets of RowsInAPacket rows, filling one row for each event the filters keep.
		/// Each packet is handed to LogicProcessor.ProcessEventsAsync and the statistics are
		/// updated. It ends when the reader runs out, StopScanning is set, or an exception occurs,
		/// and every exception is caught here.
		/// </summary>
		private void ReadSQLEvents()
		{
			Object returnValue;
			SQLAuditColumns columnMap = null;
			String databaseName;
			StringBuilder sb = new StringBuilder();

			// Counts kept events across every packet of this call. It drives both slot selection
			// and the full-packet check.
			int rowsKept = 0;

			ArrayList sqlColumnsList = new ArrayList();

			bool addThisRow = false;
			
			bool moreEvents = true;

			// These field positions stay -1 until the matching field name is found in the first
			// event.
			int idxClass = -1;
			int idxDB = -1;
			int idxDBName = -1;
			int idxObjectType = -1;

			int dbID;

		    EvtManagers.GetEvtEncryptionMgr();

            try
            {
                LANDETROLog.LogInfo("Scanning server ...");

                // This first Read positions the reader on the first event. The inner loop below
                // handles that same event before it calls Read again, so the event is not skipped.
                if (this.TraceServerReader.Read())
                {
                    for (int i = 0; i < this.TraceServerReader.FieldCount; i++)
                    {
                        #region map sql server fields with db fields

                        string name = this.TraceServerReader.GetName(i);

                        // The first field with each name wins. The else-if chain gives a field at
                        // most one of these roles, while the column mapping below still applies to
                        // it.
                        if (idxClass == -1 && name.ToUpperInvariant() == "EVENTCLASS")
                        {
                            idxClass = i;
                        }
                        else if (idxDB == -1 && name.ToUpperInvariant() == "DATABASEID")
                        {
                            idxDB = i;
                        }
                        else if (idxObjectType == -1 && name.ToUpperInvariant() == "OBJECTTYPE")
                        {
                            idxObjectType = i;
                        }
                        else if (idxDBName == -1 && name.ToUpperInvariant() == "DATABASENAME")
                        {
                            idxDBName = i;
                        }

                        // Mappings are looked up by upper-cased field name. The reader's field
                        // type is written into the shared SQLAuditColumns object. A null is added
                        // for unmapped or wrongly typed entries, so sqlColumnsList[i] always lines
                        // up with reader field i.
                        if (Collector.ExtendedMappings.ContainsKey(TraceServerReader.GetName(i).ToUpperInvariant()))
                        {
                            returnValue = Collector.ExtendedMappings[TraceServerReader.GetName(i).ToUpperInvariant()];

                            if (returnValue.GetType() == typeof(SQLAuditColumns))
                            {
                                ((SQLAuditColumns)returnValue).ColumnType = TraceServerReader.GetFieldType(i);

                                sqlColumnsList.Add(returnValue);

                                LANDETROLog.LogInfo("Mapped field {0}, on filed id {1}, type {2}, db id {3}",
                                    ((SQLAuditColumns)returnValue).FullColumnName, i,
                                    ((SQLAuditColumns)returnValue).ColumnType.ToString(),
                                    ((SQLAuditColumns)returnValue).DatabaseId);
                            }
                            else
                            {
                                LANDETROLog.LogWarning("Error mapping trace fields {0}", i);
                                sqlColumnsList.Add(null);
                            }
                        }
                        else
                        {
                            sqlColumnsList.Add(null);
                        }
                        #endregion

                    }
                }

                LANDETROLog.LogInfo("Getting events");

                try
                {

                    do
                    {
                        // A null rowset is turned into an exception so that the inner catch
                        // reports it and ends this round.
                        List<DRow> packet =
                            DLibAPI.MainDBaseGetNRows("events", RowsInAPacket);
                        if (packet == null)
                        {
                            LANDETROLog.LogError("Could not create the rowset; stopping processing..");
                            throw new NullReferenceException();
                        }

                        do
                        {
                            addThisRow = false;

                            #region filter server events

                            // ObjectType "2" together with an event class containing
                            // "Object:Created" refreshes the database maps. The new database's id
                            // is then known for filtering and naming.
                            returnValue = this.TraceServerReader.GetValue(idxObjectType);
                            if (returnValue != null && returnValue.ToString() == "2")
                            {
                                LANDETROLog.LogInfo("Operation on ot 2 detected on {0}", this.SqlOrder.sqlServer);

                                returnValue = this.TraceServerReader.GetValue(idxClass);

                                if (returnValue != null && returnValue.ToString().IndexOf("Object:Created") > -1)
                                {
                                    LANDETROLog.LogInfo("A new database was created on {0}", this.SqlOrder.sqlServer);
                                    
                                    this.FillExistingDatabases();
                                }
                            }


                            // The filters are tried in order: scanAllEvents keeps everything;
                            // otherwise scanSecurityOnly keeps classes starting with "Audit ", so
                            // "Audit Login" is kept but "SQL:BatchCompleted" is not; otherwise
                            // scanDatabaseEvents keeps events whose database id is in
                            // databasesToProcess; otherwise nothing is kept.
                            if (this.SqlOrder.scanAllEvents)
                            {
                                addThisRow = true;
                            }
                            else if (this.SqlOrder.scanSecurityOnly)
                            {
                                LANDETROLog.LogInfo("Class idx:{0}, db idx:{1}", idxClass, idxDB);

                                returnValue = this.TraceServerReader.GetString(idxClass);

                                if (returnValue != null)
                                {
                                    String className = (String)returnValue;
                                    if (className.IndexOf("Audit ") == 0)
                                    {
                                        addThisRow = true;
                                    }
                                }
                            }
                            else if (this.SqlOrder.scanDatabaseEvents)
                            {
                                // The id is unboxed as Int32 and a missing value becomes -1 before
                                // the lookup.
                                returnValue = this.TraceServerReader.GetValue(idxDB);

                                if (returnValue != null)
                                {
                                    dbID = (Int32)returnValue;
                                }
                                else
                                {
                                    dbID = -1;
                                }

                                lock (this)
                                {
                                    if (this.databasesToProcess != null &&
                                    this.databasesToProcess.ContainsKey(dbID))
                                    {
                                        addThisRow = true;

                                        LANDETROLog.LogInfo("Processing database event");
                                    }

                                }
                            }
                            else
                            {
                                addThisRow = false;
                            }
                            #endregion

                            if (addThisRow)
                            {
                                PerformanceAdjust.Delay();

                                databaseName = String.Empty;

                                // Rows are filled in turn within the packet. rowsKept counts kept
                                // events and is never reset, so the modulo restarts at slot 0 for
                                // each new packet. For example, the 501st kept event (rowsKept
                                // 500) goes to slot 0 of the second packet.
                                DRow cRow = packet[rowsKept % RowsInAPacket];

                                // The fixed columns are filled first and are stamped with
                                // collection time, not event time. "date" holds today's date and
                                // "time" holds the current hour, minute and second on 1 January
                                // 1980.
                                cRow.SetValue("log format", ByteConverter.ToByteArray("sql"));

                                DateTime dtNow = DateTime.Now;

                                cRow.SetValue("date", ByteConverter.ToByteArray(dtNow.Date));
                                cRow.SetValue("time", ByteConverter.ToByteArray(new DateTime(1980, 1, 1, dtNow.Hour, dtNow.Minute, dtNow.Second)));
                                cRow.SetValue("monitored machine", ByteConverter.ToByteArray(this.SqlOrder.sqlServer));
                                cRow.SetValue("importance", ByteConverter.ToByteArray((Int32)ImportanceLevel.Undefined));
                                // Shifts DayOfWeek so Monday is 0 and Sunday is 6 before indexing
                                // the encoder by day and hour. For example, Sunday (0) gives (0 +
                                // 6) % 7 = 6 and Monday (1) gives 0. Before any settings have built
                                // the encoder, the event counts as outside work hours.
                                cRow.SetValue("in work hours", ByteConverter.ToByteArray((this.normalOpTimeEncoder != null && this.normalOpTimeEncoder[(((int)dtNow.DayOfWeek) + 6) % 7, dtNow.Hour])? 1 : 0));
                                // Every row gets event id -1 and an empty log name.
                                cRow.SetValue("event id", ByteConverter.ToByteArray(-1));
                                cRow.SetValue("log name", ByteConverter.ToByteArray(String.Empty));

                                sb.Length = 0;
                                for (int i = 0; i < this.TraceServerReader.FieldCount; i++)
                                {
                                    #region log fields

                                    // Only mapped fields are read, and null values are skipped.
                                    if (sqlColumnsList[i] != null)
                                    {
                                        returnValue = TraceServerReader.GetValue(i);

                                        // log each loaded field

                                        if (returnValue != null)
                                        {
                                            // The database id field resolves a name from
                                            // databasesToProcess only while no name has been set.
                                            // Because the else below belongs to the name check,
                                            // the id value is still written as its own column.
                                            if (i == idxDB)
                                            {
                                                if (databaseName.Length == 0 && databasesToProcess.ContainsKey((Int32)returnValue))
                                                {
                                                    databaseName = (String)databasesToProcess[(Int32)returnValue];
                                                }
                                            }


                                            #region database name check


                                            // The DatabaseName field's value is kept in
                                            // databaseName and written after the loop instead of
                                            // here. When both fields are present, the later one in
                                            // field order decides, unless the name field already
                                            // set a non-empty name.
                                            if (i == idxDBName && returnValue != null)
                                            {
                                                databaseName = returnValue.ToString();
                                            }

                                            #endregion
                                            else
                                            {
                                                #region column add/read
                                                columnMap = (SQLAuditColumns)sqlColumnsList[i];

                                                // Typed handling applies when the column carries a
                                                // DatabaseId or its type is neither String nor byte
                                                // array. For example, an Int32 column is typed,
                                                // while a String column with DatabaseId -1 goes to
                                                // the text branch.
                                                if (columnMap.DatabaseId != -1 ||
                                                    (columnMap.ColumnType != typeof(String) &&
                                                    columnMap.ColumnType != typeof(Byte[])))
                                                {
                                                    // the column is not defined
                                                    if (cRow.TableInfo.HasCol(columnMap.FullColumnName) == false)
                                                    {
                                                        IDTable table = DLibAPI.MainDBaseGetTable("events");

                                                        TypeCode typeCode = TypeCode.String;

                                                        if (columnMap.ColumnType == typeof(Int32))
                                                        {
                                                            typeCode = TypeCode.Int32;
                                                        }
                                                        else if (columnMap.ColumnType == typeof(Int64))
                                                        {
                                                            typeCode = TypeCode.Int64;
                                                        }
                                                        else if (columnMap.ColumnType == typeof(DateTime))
                                                        {
                                                            typeCode = TypeCode.DateTime;
                                                        }

                                                        table.AddDynamicColumn(columnMap.FullColumnName, typeCode, false);

                                                        LANDETROLog.LogInfo("Added dynamic column {0} of type {1}",
                                                        columnMap.FullColumnName, typeCode.ToString());
                                                    }

                                                    //add the value of the column 
                                                    if (columnMap.ColumnType == typeof(DateTime))
                                                    {
                                                        cRow.SetValue(columnMap.FullColumnName,
                                                        ByteConverter.ToByteArray((DateTime)returnValue));
                                                    }
                                                    else if (columnMap.ColumnType == typeof(Int32))
                                                    {
                                                        // An Int32 value is widened to Int64 when the
                                                        // existing column is declared Int64, so the bytes
                                                        // written match the column width. For example, 42 is
                                                        // then written as an 8-byte value.
                                                        if (cRow.TableInfo.HasCol(columnMap.FullColumnName) == true)
                                                        {
                                                            if (TypeCode.Int64 ==
                    cRow.TableInfo.GetColumnType(cRow.TableInfo.GetColNoByName(columnMap.FullColumnName)))
                                                            {
                                                                cRow.SetValue(columnMap.FullColumnName,
                                                                        ByteConverter.ToByteArray((Int64)((Int32)returnValue)));
                                                            }
                                                            else
                                                            {
                                                                cRow.SetValue(columnMap.FullColumnName,
                                                                        ByteConverter.ToByteArray((Int32)returnValue));
                                                            }
                                                        }
                                                        else
                                                        {
                                                            cRow.SetValue(columnMap.FullColumnName,
                                                                        ByteConverter.ToByteArray((Int32)returnValue));
                                                        }
                                                    }
                                                    else if (columnMap.ColumnType == typeof(Int64))
                                                    {
                                                        cRow.SetValue(columnMap.FullColumnName,
                                                            ByteConverter.ToByteArray((Int64)returnValue));
                                                    }
                                                    else if (columnMap.ColumnType == typeof(double))
                                                    {
                                                        cRow.SetValue(columnMap.FullColumnName,
                                                            ByteConverter.ToByteArray((double)returnValue));
                                                    }
                                                    else
                                                    {
                                                        // Any other type is stored as its ToString text. A
                                                        // value that is not really a String is logged first.
                                                        if (returnValue.GetType().Name != "String")
                                                        {
															LANDETROLog.LogError("ERROR: found column {0} , name {3}, which has a map type of {1} being a DATETime, value {2}",
                                                                i, columnMap.ColumnType.ToString(), returnValue.ToString(), columnMap.ColumnName);
                                                        }

                                                        cRow.SetValue(columnMap.FullColumnName,
                                                            ByteConverter.ToByteArray(returnValue.ToString()));
                                                    }
                                                }
                                                else
                                                {
                                                    String retString = String.Empty;

                                                    // Mapping id "15" is read as a binary SID starting
                                                    // at offset 0 and written in its "S-1-..." text
                                                    // form.
                                                    if (columnMap.Id == "15")
                                                    {
                                                        SecurityIdentifier sid = null;

                                                        try
                                                        {
                                                            sid = new SecurityIdentifier((Byte[])returnValue, 0);
                                                            retString = sid.ToString();
                                                        }
                                                        catch (Exception)
                                                        {

                                                            // If the bytes are not a valid SID, they are written
                                                            // as hex instead. For example, {0x01, 0xAB} gives
                                                            // "0x01AB".
                                                            sb = new StringBuilder();
                                                            sb.Append("0x");
                                                            for (int k = 0; k < ((Byte[])returnValue).Length; k++)
                                                            {
                                                                sb.Append(((Byte[])returnValue)[k].ToString("X2"));
                                                            }

                                                            retString = sb.ToString();

                                                            LANDETROLog.LogInfo("Converted sid {0}, len {1}", retString,
                                                                ((Byte[])returnValue).Length);
                                                        }

                                                        cRow.SetValue(columnMap.FullColumnName, ByteConverter.ToByteArray(retString));
                                                    }
                                                    else
                                                    {
                                                        cRow.SetValue(columnMap.FullColumnName, ByteConverter.ToByteArray(returnValue.ToString()));
                                                    }
                                                }
                                                #endregion
                                            }

                                        }
                                    }
                                    #endregion
                                }

                                // The database name, or an empty string, goes into the
                                // DatabaseName column under its sanitised name. This relies on the
                                // DatabaseName field having been found and mapped in the first
                                // event.
                                if (databaseName.Length > 0)
                                {
                                    cRow.SetValue(FieldMappings.SanitizeFieldName(((SQLAuditColumns)sqlColumnsList[idxDBName]).FullColumnName),
                                        DLibCommon.ByteConverter.ToByteArray(databaseName));
                                }
                                else
                                {
                                    cRow.SetValue(FieldMappings.SanitizeFieldName(((SQLAuditColumns)sqlColumnsList[idxDBName]).FullColumnName),
                                        DLibCommon.ByteConverter.ToByteArray(String.Empty));
                                }
                                // Both counters are cumulative over the engine's lifetime.
                                // EventsProcessed and EventsIgnored are reset only in the
                                // constructor.
                                rowsKept++;
                                EventsProcessed++;
                            }
                            else
                            {
                                EventsIgnored++;
                            }

                            // StopScanning is checked after every event, so a stop takes effect
                            // without waiting for the packet to fill.
                            if (this.StopScanning)
                            {
								LANDETROLog.LogInfo("Scan on server {0} ended after {1} events processed, {2} events ignored",
									this.SqlOrder.sqlServer, this.EventsProcessed, this.EventsIgnored);


								SendToMonitor("IDS_SQL_SCAN_STOPPED_WITH_DETAILS", 
									MessageType.Information, this.SqlOrder.sqlServer, this.EventsProcessed, this.EventsIgnored);
							}

                            // Leaving here does not advance the reader, so the outer loop's Read
                            // below moves to the next event. The packet is full only when the row
                            // just kept brings rowsKept to a multiple of 500.
                            if ((addThisRow && rowsKept % RowsInAPacket == 0) || this.StopScanning)
                            {
                                break;
                            }

							

						} while ((moreEvents = this.TraceServerReader.Read()) == true);

                        // Logs roughly every 100 full packets (50000 / 500 rows), and also while
                        // rowsKept is 0.
                        if (rowsKept % 50000 == 0)
                        {
                            LANDETROLog.LogInfo("Last bunch completed on server {4}: {0}. Read so far {1} events. Process private memory level: {2}, virtual memory level: {3}",
                            moreEvents, rowsKept,
                            Process.GetCurrentProcess().PrivateMemorySize64.ToString(),
                            Process.GetCurrentProcess().VirtualMemorySize64.ToString(), SqlOrder.sqlServer);
                        }

                        // The packet is passed as returned by MainDBaseGetNRows, without trimming
                        // to the rows filled in this round.
                        if (packet.Count > 0)
                        {
                            LANDETROLog.LogInfo("Collected another bunch of 100 messages. Process private memory level: {0}, virtual memory level: {1}",
                            Process.GetCurrentProcess().PrivateMemorySize64.ToString(),
                            Process.GetCurrentProcess().VirtualMemorySize64.ToString());
                            
                            LogicProcessor.ProcessEventsAsync(packet);
                            // Statistics carry the running totals, cast to int.
                            UpdateMonitorStatistics((int)this.EventsProcessed, (int)this.EventsIgnored);

                        }

                    } while (moreEvents && this.StopScanning == false && this.TraceServerReader.Read());
                }
                catch (Exception err)
                {
                    // Errors while reading or filling rows end this round after a monitor
                    // notification. StartSQLScan then closes the reader and begins a new round.
                    LANDETROLog.LogError("Unexpected error reading info {0}, internal {1}. Process private memory level: {2}, virtual memory level: {3}",
                    err.Message,
                    (err.InnerException != null) ? err.InnerException.Message : String.Empty,
                    Process.GetCurrentProcess().PrivateMemorySize64.ToString(),
                    Process.GetCurrentProcess().VirtualMemorySize64.ToString());

                    SendToMonitor("IDS_SQL_CRITICAL_ERROR_ENCOUNTERED", MessageType.Error, err.Message);
                }

            }
            catch (Exception exc)
            {
                // Reached by errors while mapping fields, before any packet is requested.
                LANDETROLog.LogError("Unexpected error processing sql messages {0}, internal {1}",
                    exc.Message,
                    (exc.InnerException != null) ? exc.InnerException.Message : String.Empty);
                SendToMonitor("IDS_SQL_CRITICAL_ERROR_ENCOUNTERED", MessageType.Error, exc.Message);
            }
				GC.KeepAlive(sqlColumnsList);
                LANDETROLog.LogInfo("Read SQL Events round ended for server {0}. Process private memory level: {1}, virtual memory level: {2}",
                SqlOrder.sqlServer,
                Process.GetCurrentProcess().PrivateMemorySize64.ToString(),
                Process.GetCurrentProcess().VirtualMemorySize64.ToString());
        }

		/// <summary>
		/// Sends two monitor objects. One is a ServerMessageInfo counting collected and rejected
		/// events. The other is a MachineStats that marks the scan active and successful. For
		/// example, 120 collected and 30 rejected give ScannedMessages 150 and UnclassifiedMessages
		/// 120.
		/// </summary>
		private void UpdateMonitorStatistics(int eventsCollected, int rejectedEventsNo)
		{
			ServerMessageInfo smi = new ServerMessageInfo();
			smi.Machine = (this.SqlOrder != null) ? this.SqlOrder.sqlServer : "N/A";
			smi.ArchivedMessagesCount = eventsCollected;
			smi.MessagesCount = eventsCollected;
			smi.MessagesRejected = rejectedEventsNo;

			smi.Source = MessageSource.SQLCollector;

			smi.TimeStamp = DateTime.Now;
            MonitorDataManager.AddNotificationObject(smi);

			MachineStats stats = new MachineStats();
			stats.UnclassifiedMessages = eventsCollected;
			stats.ScannedMessages = eventsCollected + rejectedEventsNo;

			stats.Machine = smi.Machine;
			// The log name here is the literal "SQL Server", not the table name read in the
			// constructor.
			stats.LogName = "SQL Server";
			stats.IsScanning = true;
			stats.LastScanSucceded = true;
			stats.TimeStamp = DateTime.Now;

			stats.LastScanDate = DateTime.Now;
			
			// add stats to monitor list
            MonitorDataManager.AddNotificationObject(stats);

			LANDETROLog.LogInfo("Stats added {0} , {1}",
				stats.UnclassifiedMessages,
				stats.ScannedMessages);
		}

		#endregion

		#region public Attributes

		// FUNCTIONAL ATTRIBUTES

		public SQLCollector Collector
		{
			get;
			set;
		}

		/// <summary>
		/// Events the filters rejected, counted across every round of this engine.
		/// </summary>
		public long EventsIgnored
		{
			get;
			set;
		}

		/// <summary>
		/// Events written into packet rows, counted across every round of this engine.
		/// </summary>
		public long EventsProcessed
		{
			get;
			set;
		}

		/// <summary>
		/// Must be set before StartSQLScan. GetSettingsFromCRMI rewrites its filters, database list
		/// and credentials on every round.
		/// </summary>
		public SQLOrder SqlOrder
		{
			get;
			set;
		}

		/// <summary>
		/// Set by the settings reload when the server or group is disabled. It can also be set from
		/// outside. It is checked after every event, between packets and at the top of each scan
		/// round.
		/// </summary>
		public bool StopScanning
		{
			get;
			set;
		}

		/// <summary>
		/// Replaced by a new reader on every InitTracer call. It is closed by StartSQLScan after
		/// ReadSQLEvents returns, under the RunningCollectors lock.
		/// </summary>
		public TraceServer TraceServerReader
		{
			get;
			set;
		}




		#endregion
	}
}
