/*
 * Runs SQL Server audit scanning as a plugin. Initialize registers two data protocols, builds the
 * settings paths and loads the column mappings, and after that ProcessData drives everything from
 * those protocol calls. A ReadSettingsAndScan call rereads the audit settings and, when their
 * modification time has changed, starts an SQLEngine on its own thread for each newly enabled
 * server, closes or pauses engines already running, and stops those no longer configured.
 * RunningCollectors, keyed by upper-cased server name, is the state shared between these passes
 * and StopScan, which closes every engine once, guarded by IsStopped.
 */
using System;
using System.Collections.Generic;
using DLibCommon;
using DLibCommon.Row;
using selmcrmi;
using CollectorProtocols.DataObjects;
using System.IO;
using System.Collections;
using SQLCollector;
using EvtMgrs;
using selmcrmi.ImportExportSettings;
using System.Threading;
using DRow = DLibCommon.Row.DRow;
using System.Xml;
using selmcrmi.SQLServerAudit;

namespace SQLCollector
{
    /// <summary>
    /// Exposes six properties of a SqlConnectionInfo object created by reflection from the
    /// ConnectionInfo library. Each getter casts GetProperty's result, so a missing or unreadable
    /// property returns null for the string properties and makes the int and bool casts throw,
    /// while setters on such properties do nothing.
    /// </summary>
    public class SqlConnectionInfo : BaseReflection
    {
        private object connection;

        public SqlConnectionInfo() : base("Microsoft.SqlServer.ConnectionInfo", "Microsoft.SqlServer.Management.Common.SqlConnectionInfo") 
        {
            // The base constructor has already set Instance, and this field keeps the reference
            // passed to every property call below.
            connection = Instance;
        }

        public string ConnectionString
        {
            get
            {
                return (string)GetProperty(connection, "ConnectionString");
            }
            set
            {
                SetProperty(connection, "ConnectionString", value);
            }
        }

        public int ConnectionTimeout
        {
            get
            {
                return (int)GetProperty(connection, "ConnectionTimeout");
            }
            set
            {
                SetProperty(connection, "ConnectionTimeout", value);
            }
        }

        public string Password
        {
            get
            {
                return (string)GetProperty(connection, "Password");
            }
            set
            {
                SetProperty(connection, "Password", value);
            }
        }

        public string ServerName
        {
            get
            {
                return (string)GetProperty(connection, "ServerName");
            }
            set
            {
                SetProperty(connection, "ServerName", value);
            }
        }

        public bool UseIntegratedSecurity
        {
            get
            {
                return (bool)GetProperty(connection, "UseIntegratedSecurity");
            }
            set
            {
                SetProperty(connection, "UseIntegratedSecurity", value);
            }
        }

        public string UserName
        {
            get
            {
                return (string)GetProperty(connection, "UserName");
            }
            set
            {
                SetProperty(connection, "UserName", value);
            }
        }           

    }

    /// <summary>
    /// One mapped audit column read by InitMapings: Id comes from the Column element,
    /// FullColumnName is the lower-cased field name, ColumnName is that text with spaces removed,
    /// and DatabaseId is 1 unless the element holds IsExtended, which sets it to -1.
    /// </summary>
    public class SQLAuditColumns
    {
        public SQLAuditColumns ()
        {
            DatabaseId = 1;
        }
        public System.Type ColumnType { get; set; }

        public int DatabaseId { get; set; }

        public string FullColumnName { get; set; }

        public string Id { get; set; }

        public string ColumnName { get; set; }

    }

    /// <summary>
    /// This class implements the general SQL collector.
    /// </summary>    
    public class SQLCollector : IPluginInterface
    {
        #region Event types constants
        public const int EventUnclassified = 0;
        #endregion

        // path to the collection config file
        public const string SqlColsFileName = "toolcfg_columnsConfig.xml";
        /// <summary>
        /// Joined with the configured data folder in Initialize to form ProfilePath and
        /// SecurityProfilePath.
        /// </summary>
        private const string ProfileSettingsFile = @"scan_profile.trc";
        private const string SecurityProfileSettingsFile = @"scan_security.trc";

        private ConfigurationObject configurator;
        private Hashtable runningLogics;

        #region Properties

        public string ImplementorName { get { return typeof(SQLCollector).Name; } }
        public selmcrmi.GlobalConfig Configuration { get; set; }
        /// <summary>
        /// Filled by InitMapings, keyed by the column name upper-cased with spaces removed, with
        /// the matching SQLAuditColumns as the value.
        /// </summary>
        public Hashtable ExtendedMappings { get; set; }
        public DateTime LastCRMIChange { get; set; }
        public Queue<List<DRow>> LogicQueue { get; set; }
        public string ProfilePath { get; set; }
        public DateTime ResetLogicPluginTime { get; set; }
        public selmcrmi.ResStrings ResStrings { get; set; }
        /// <summary>
        /// Maps each upper-cased server name to the SQLEngine scanning it, so lookups ignore case;
        /// CheckSettingsFromCRMI runs, and StopScan iterates, while holding a lock on this table.
        /// </summary>
        public Hashtable RunningCollectors { get; set; }
        public string SecurityProfilePath { get; set; }
        public IPluginInterface Sp { get; set; }
        public bool StopListening { get; set; }
        /// <summary>
        /// Set by the first StopScan call and not cleared anywhere in this class, so later StopScan
        /// or UnInitialize calls do nothing.
        /// </summary>
        protected bool IsStopped { get; set; }
        /// <summary>
        /// Modification time of the settings last acted on; CheckSettingsFromCRMI compares it with
        /// the current time to decide whether to rescan.
        /// </summary>
        protected DateTime LastConfigChange { get; set; }

        /// <summary>
        /// INTERFACE SPECIFICATION
        /// Intitalize collector
        /// </summary>
        public ulong Initialize(object initializeObject)
        {
            // Returns 0 on success and uint.MaxValue, widened to ulong, on any failure, including
            // a mapping load that finds no columns.
            try
            {
                this.LastCRMIChange = DateTime.Now;
                // An argument that is not a ConfigurationObject makes this cast throw, and the
                // catch reports that as a failure.
                this.configurator = (ConfigurationObject)initializeObject;
                // These two names are the only protocols ProcessData acts on.
                this.configurator.DataProtocols.Add("ReadSettingsAndScan");
                this.configurator.DataProtocols.Add("StopScan");

                this.RunningCollectors = new Hashtable();
                this.runningLogics = new Hashtable();
                this.LogicQueue = new Queue<List<DRow>>();
                // must know where are the settings files
                this.Configuration = new selmcrmi.GlobalConfig();
                this.ProfilePath = this.Configuration.DataFolder + "\\" + ProfileSettingsFile;
                this.SecurityProfilePath = this.Configuration.DataFolder + "\\" + SecurityProfileSettingsFile;
                this.LastCRMIChange = DateTime.Now;
                this.ResetLogicPluginTime = DateTime.Now;
                // The first settings read always counts as a change and starts the scans.
                this.LastConfigChange = DateTime.MinValue;

                // obtain the services provider interface
                //
                this.Sp = this.configurator.ServiceProvider;
                // grab a copy of the mapped fields definition
                //

                if (!this.InitMapings())
                {
                    LANDETROLog.LogError("Error initializing the collector!");
                    return uint.MaxValue;
                }

                // Resource strings load only after the mappings succeed, so a failed mapping load
                // leaves ResStrings null.
                this.ResStrings = new selmcrmi.ResStrings();
                this.ResStrings.SetModule("selmcrmi");
                this.ResStrings.SetModule("monitor");
            }
            catch (Exception ex)
            {
                LANDETROLog.LogError("Unexpected error initializing the plugin {0}", ex.Message);
                return uint.MaxValue;
            }
            return 0;
        }


        /// <summary>
        /// Reads the mappings XML from the data folder: it finds the first Columns element whose id
        /// is 5, then walks each Column inside it, adding one SQLAuditColumns per usable Column to
        /// ExtendedMappings. Any exception, such as a missing file, a Columns element without an
        /// id, or no Columns with id 5 (which leaves reader null), is logged and gives false.
        /// </summary>
        public bool InitMapings ()
        {
            XmlReader colReader = null;
            try
            {
                this.ExtendedMappings = new Hashtable ();

                String value = String.Empty;

                // Depth of the current Column element; the inner loop ends when the reader climbs
                // back to this depth, at the Column's end tag.
                int stopDepth = 0;

                XmlReader reader = null;
                colReader = XmlReader.Create(this.Configuration.DataFolder + "\\" +  SqlColsFileName);
                LANDETROLog.LogInfo("Start reading the mappings file..");
                while(colReader.ReadToFollowing("Columns"))
                {
                    if (colReader.GetAttribute("id").ToString() == "5")
                    {
                        colReader.MoveToElement();
                        // ReadSubtree confines the following reads to this Columns element, so
                        // Column elements elsewhere in the file are not picked up.
                        reader = colReader.ReadSubtree();
                        break;
                    }
                }
                while (reader.ReadToFollowing("Column"))
                {
                    // found a field element!!!
                    SQLAuditColumns col = new SQLAuditColumns();
                    // Reset for each Column, so one without a FieldName keeps an empty value and
                    // is left out of ExtendedMappings below.
                    value = String.Empty;

                    // Column elements without an id attribute are skipped entirely.
                    if (reader.GetAttribute("id") != null)
                    {

                        // extract the id
                        col.Id = reader.GetAttribute("id");
                        stopDepth = reader.Depth;
                        // read the rest of fields
                        // we're done when current depth == top level depth
                        // and node is not an element                        
                        do
                        {
                            // The first pass sees the Column element itself, which matches neither
                            // name and only advances the reader.
                            if (reader.NodeType == XmlNodeType.Element)
                            {
                                // pick the element we want and verify it
                                //
                                if (reader.Name.ToUpperInvariant() == "FieldName".ToUpperInvariant())
                                {
                                    // ReadElementContentAsString already moves past the end tag,
                                    // so the Read() at the loop's bottom is skipped.
                                    value = reader.ReadElementContentAsString();
                                    // For example, FieldName "Login Name" gives FullColumnName
                                    // "login name", ColumnName "loginname" and the key
                                    // "LOGINNAME".
                                    col.FullColumnName = value.ToLowerInvariant();
                                    col.ColumnName = col.FullColumnName.Replace(" ", String.Empty);
                                    value = col.ColumnName.ToUpperInvariant();
                                    continue;
                                }
                                else if (reader.Name.ToUpperInvariant() == "IsExtended".ToUpperInvariant())
                                {
                                    // Initial value set to 1, changed to -1 to indicate extended type.
                                    //
                                    col.DatabaseId = -1;
                                }
                            }

                            reader.Read();
                        }
                        while (reader.Depth > stopDepth && !reader.EOF);
                        LANDETROLog.LogInfo("Reading value {0}, id {1}, db name: {2}, db id {3}",
                            value, col.Id, col.ColumnName, col.DatabaseId);                        
                        
                        // append to the list
                        if (value.Length > 0)
                        {
                            // Hashtable.Add throws on a key already present, so two columns that
                            // reduce to the same name end the whole load with false.
                            ExtendedMappings.Add(value, col);
                        }

                    } // endif element name is Field..

                } // end reading columns
                // On an exception the catch closes the file instead.
                reader.Close();
                colReader.Close();
            }
            catch (Exception ex)
            {
                LANDETROLog.LogError("Unexpected error init the mapings {0}; plugin won't initialize", ex.Message);
                if (colReader != null) colReader.Close();
                return false;
            }

            // An empty table counts as failure, so Initialize fails when the file holds no usable
            // Column.
            if (this.ExtendedMappings.Count > 0)
                return true;
            LANDETROLog.LogError("No columns mapped; no sql audit will be performed");
            return false;
        }

        /// <summary>
        /// INTERFACE SPECIFICATION
        /// Process data that this implementor understans.
        /// </summary>
        public object ProcessData(string dataProtocol, object inputObject, bool expectResults, string senderName, bool sync)
        {
            // Always returns null, and only logs errors from either protocol; any other protocol
            // name is ignored.
            try
            {

                if (dataProtocol == "ReadSettingsAndScan")
                {
                    LANDETROLog.LogInfo("New settings available; re-reading information...");

                    // The settings pass runs while holding the RunningCollectors lock, which
                    // StopScan also takes, so a rescan and a stop cannot change or walk the table
                    // at the same time.
                    lock (this.RunningCollectors)
                    {
                        this.CheckSettingsFromCRMI();
                    }
                }
                else if (dataProtocol == "StopScan")
                {
                    LANDETROLog.LogInfo("Stop scan detected...");
                    // StopScan takes this same lock itself; Monitor locks are re-entrant, so the
                    // nesting does not block.
                    lock (this)
                    {
                        this.StopScan();
                    }
                }
            }
            catch (Exception ex)
            {
                LANDETROLog.LogError("Failed to start a new sql scan: {0}", ex.Message);
            }
            return null;
        }

        /// <summary>
        /// INTERFACE SPECIFICATION
        /// Stop collectors
        /// </summary>
        public ulong UnInitialize(object uninitializeObject)
        {
            try
            {
                // Skips a second stop after a StopScan protocol call; StopScan checks the flag
                // again under its own lock.
                if (!this.IsStopped)
                    this.StopScan();
            }
            catch (Exception ex)
            {
                LANDETROLog.LogError("Unexpected error Uninitializing the plugin {0}", ex.Message);
                return uint.MaxValue;
            }
            return 0;
        }        
    

        #endregion

        #region Custom calls
        /// <summary>
        /// Rereads the audit settings and brings RunningCollectors in line with them, but acts only
        /// when the settings' modification time differs from LastConfigChange. Only groups whose
        /// SqlServerType is Sql2000 or lower are considered. New enabled servers get an engine and
        /// a thread, and running ones are closed if disabled or paused otherwise. A final pass then
        /// stops any engine whose name was not seen among those servers. An exception is logged and
        /// ends the pass early.
        /// </summary>
        private void CheckSettingsFromCRMI()
        {
            bool newSettings = false;

            try
            {
                LANDETROLog.LogInfo("Reading CRMI configuration last mod time {0}...", SQLServerAuditSettingsMgr.GetLastModTime());
                SQLServerAuditSettings settings = SQLServerAuditSettingsMgr.LoadSettings();

                // Updated on every call, whether or not the settings changed.
                LastCRMIChange = DateTime.Now;

                // Used to trace the scans that are no longer enabled
                Hashtable enabledScans = new Hashtable();

                if (settings != null)
                {
                    // Setting have changed since the laste read.
                    if (LastConfigChange != SQLServerAuditSettingsMgr.GetLastModTime())
                    {
                        LastConfigChange = SQLServerAuditSettingsMgr.GetLastModTime();
                        newSettings = true;

                        LANDETROLog.LogInfo("Settings changed for SQL servers at {0}",
                            LastConfigChange.ToLongTimeString());

                        // Iterate over configured servers.
                        foreach (SQLGroupInfo grp in settings.Groups)
                        {
                            // Enum comparison: servers in groups above Sql2000 are never recorded,
                            // so the final pass stops any engine still running for them.
                            if (grp.SqlServerType <= SQLServerVersion.Sql2000)
                            {
                                // Every server of a handled group goes into enabledScans, enabled
                                // or not, so disabled ones are dealt with here rather than in the
                                // final pass; a name listed twice, ignoring case, makes
                                // Hashtable.Add throw and the outer catch ends the pass.
                                foreach (SQLServerInfo server in grp.Servers)
                                {
                                    // Add the server to the list of enabled scans
                                    enabledScans.Add(server.Name.ToUpperInvariant(), null);
                                    // If the server is not already scanned, start scanning.
                                    // Also, if the scanner is disabled next time will stop
                                    if (!RunningCollectors.ContainsKey(server.Name.ToUpperInvariant()))
                                    {
                                        LANDETROLog.LogInfo("0");
                                        // Check if scan is enabled for the grp and the server.
                                        if (grp.Enabled && server.Enabled)
                                        {

                                            LANDETROLog.LogInfo("Starting new server scan for {0}",
                                                server.Name);

                                            // Build SQL Order
                                            SQLOrder sqlOrder = new SQLOrder();
                                            // Each setting below comes from the group when the
                                            // server's matching Inherit flag is set:
                                            // InheritProcessing for archiving, InheritSettings for
                                            // the scan scope and InheritCredentials for
                                            // authentication.
                                            sqlOrder.sqlServer = server.Name;
                                            sqlOrder.esmInstanceID = ImpExpSettingsMgr.EsmInstanceId;

                                            sqlOrder.archiveOnly = server.InheritProcessing ?
                                                grp.ArchiveAll : server.ArchiveAll;

                                            // We actually do not need to archive these events
                                            //
                                            sqlOrder.archiveToFiles = false;

                                            // Cleared before filling, so the order holds only the
                                            // databases marked ScanEnabled.
                                            sqlOrder.databasesToScan.Clear();

                                            foreach (SQLDatabaseInfo info in server.Databases)
                                            {
                                                if (info.ScanEnabled)
                                                {
                                                    sqlOrder.databasesToScan.Add(info.Name);
                                                }
                                            }

                                            if (!server.InheritSettings)
                                            {
                                                sqlOrder.scanSecurityOnly = server.ProcessSecurityEventsOnly;
                                                sqlOrder.scanDatabaseEvents = server.ProcessSelectedDatabasesEventsOnly;
                                                sqlOrder.scanAllEvents = server.ProcessAllEvents;
                                            }
                                            else
                                            {
                                                sqlOrder.scanSecurityOnly = grp.ProcessSecurityEventsOnly;
                                                // Inherited settings never limit the scan to
                                                // selected databases; the group supplies only the
                                                // security-only and all-events flags.
                                                sqlOrder.scanDatabaseEvents = false;
                                                sqlOrder.scanAllEvents = grp.ProcessAllEvents;
                                                LANDETROLog.LogInfo("Inherited settings, process all events: {0}", 
                                                    grp.ProcessAllEvents ? "true" : "false");
                                            }

                                            sqlOrder.useSQLAuthentication = server.InheritCredentials ?
                                                grp.SqlServerAuth : server.SQLServerAuth;

                                            // User name and password are copied only for SQL
                                            // authentication; otherwise they stay at the order's
                                            // defaults.
                                            if (sqlOrder.useSQLAuthentication)
                                            {
                                                sqlOrder.userName = server.InheritCredentials ?
                                                    grp.Username : server.UserName;
                                                sqlOrder.password = server.InheritCredentials ?
                                                    grp.Password : server.Password;
                                            }

                                            SQLEngine sqlEngine = new SQLEngine(this);
                                            sqlEngine.SqlOrder = sqlOrder;

                                            Thread thread = new Thread(sqlEngine.StartSQLScan);

                                            // The engine is registered before its thread starts,
                                            // so it is already in the table by the time the scan
                                            // begins.
                                            RunningCollectors.Add(server.Name.ToUpperInvariant(), sqlEngine);

                                            thread.Start();
                                            LANDETROLog.LogInfo("Scan started ");
                                        }
                                    }
                                    else
                                    {
                                        LANDETROLog.LogInfo("Found server under scan {0}", server.Name);

                                        // Get the scanner
                                        SQLEngine eng = (SQLEngine)RunningCollectors[server.Name.ToUpperInvariant()];

                                        // An engine whose TraceServerReader is null or already
                                        // closed is left untouched here.
                                        if (eng != null && eng.TraceServerReader != null)
                                        {
                                            lock (eng.TraceServerReader)
                                            {
                                                // Check the scanner, we do not want to destroy timepoints here
                                                if (!eng.TraceServerReader.IsClosed)
                                                {
                                                    // Close the scanner if it is either the
                                                    // group or the server disabled
                                                    if (!grp.Enabled || !server.Enabled)
                                                    {
                                                        eng.TraceServerReader.Close();

                                                        LANDETROLog.LogInfo("ESM stopped listening server {0} ",
                                                            server.Name);
                                                        eng.SendToMonitor("IDS_SQL_SCAN_STOPPED_WITH_DETAILS",
                                                            Monitorop.MonitorData.MessageType.INFO, server.Name,
                                                            eng.EventsProcessed, eng.EventsIgnored);

                                                        // Removing the entry means a later settings change
                                                        // starts a fresh engine if the server is enabled
                                                        // again.
                                                        RunningCollectors.Remove(server.Name.ToUpperInvariant());
                                                        eng.StopScanning = true;
                                                    }
                                                    else
                                                    {
                                                        LANDETROLog.LogInfo("Trace paused to reload settings..");
                                                        // An enabled server already under scan is only
                                                        // paused, and no second engine is created for it.
                                                        eng.TraceServerReader.Pause();
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }

                    LANDETROLog.LogInfo("1");
                    // Runs whenever settings were loaded, even when they had not changed.
                    this.ResetLogicPluginTime = selmcrmi.ConfigMgr.LastUIActivity;
                }

                // New settings:
                // deactivate old scanners that are no longer enabled
                if (newSettings)
                {
                    // The keys are copied into an ArrayList because entries are removed from
                    // RunningCollectors inside the loop, which would invalidate an enumerator over
                    // the table itself.
                    IEnumerator ie = new ArrayList(this.RunningCollectors.Keys).GetEnumerator();
                    ie.Reset();
                    while (ie.MoveNext())
                    {
                        string key = (string)ie.Current;
                        // Check if the scan is enabled
                        if (!enabledScans.ContainsKey(key))
                        {
                            // Reached for servers dropped from the settings or whose group is no
                            // longer a handled version; keys are already upper-cased, so the
                            // lookup matches.
                            LANDETROLog.LogInfo("Server {0} not enabled anymore. Scan will stop",
                                key);

                            SQLEngine eng2 = (SQLEngine)RunningCollectors[key];

                            if (eng2 != null)
                            {
                                if (eng2.TraceServerReader != null)
                                {
                                    // The caller already holds this lock, and Monitor re-entry
                                    // lets the code proceed.
                                    lock (RunningCollectors)
                                    {
                                        if (!eng2.TraceServerReader.IsClosed)
                                        {
                                            eng2.TraceServerReader.Close();

                                            LANDETROLog.LogInfo("ESM stopped listening server {0} ", key);
                                            eng2.SendToMonitor("IDS_SQL_SCAN_STOPPED_WITH_DETAILS",
                                                Monitorop.MonitorData.MessageType.INFO, key,
                                                eng2.EventsProcessed, eng2.EventsIgnored);

                                            // The entry is removed only when the reader was still
                                            // open, while StopScanning is set below in every case.
                                            RunningCollectors.Remove(key.ToUpperInvariant());
                                        }
                                    }
                                }

                                eng2.StopScanning = true;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LANDETROLog.LogError("Unexpected reading CRMI settings err {0}, internal {1}", ex.Message,
                    ex.InnerException != null ? ex.InnerException.Message : string.Empty);
            }
            LANDETROLog.LogInfo("CRMI configuration checked");
        }

        /// <summary>
        /// Does its work at most once: IsStopped is checked and set under the lock on this, so a
        /// concurrent or later call returns at once. For each engine it pauses the trace, sets
        /// StopScanning, waits 100 ms and closes the reader if it is still open, so three engines
        /// take about 300 ms. Entries stay in RunningCollectors, and an exception from one engine
        /// ends the loop for the rest.
        /// </summary>
        private void StopScan()
        {
            lock (this)
            {
                if (this.IsStopped)
                {
                    return;
                }
                IsStopped = true;
                try
                {
                    StopListening = true;
                    lock (this.RunningCollectors)
                    {
                        foreach (SQLEngine sqlEngine in this.RunningCollectors.Values)
                        {
                            // Pause (stop trace), so we can destroy our timepoints
                            if (sqlEngine.TraceServerReader != null)
                            {
                                sqlEngine.TraceServerReader.Pause();
                            }
                            sqlEngine.StopScanning = true;
                            Thread.Sleep(100);
                            if (sqlEngine.TraceServerReader != null && !sqlEngine.TraceServerReader.IsClosed)
                            {
                                sqlEngine.TraceServerReader.Close();
                            }
                        }
                    }
                    this.IsStopped = true;
                }
                catch (Exception ex)
                {
                    LANDETROLog.LogError("Critical exception stopping scan {0}, {1}",
                        ex.Message, ex.InnerException != null ? ex.InnerException.Message : string.Empty);
                }
            }
        }       
        #endregion
    }
}
