// Stand-in for the host product's configuration library (selmcrmi): only what the collector uses.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml.Serialization;
using selmcrmi.DataStructure;

namespace selmcrmi
{
    public class GlobalConfig
    {
        /// <summary>The host's data folder: Data beside the host program.</summary>
        public string DataFolder
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data"); }
        }
    }

    /// <summary>Texts of the host's modules, read from Strings/&lt;module&gt;.txt as key=value lines.</summary>
    public class ResStrings
    {
        private readonly Dictionary<string, string> strings = new Dictionary<string, string>();

        public void SetModule(string name)
        {
            foreach (string line in File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Strings", name + ".txt")))
            {
                int split = line.IndexOf('=');
                if (split > 0)
                {
                    strings[line.Substring(0, split)] = line.Substring(split + 1);
                }
            }
        }

        public string GetString(string id)
        {
            string text;
            return strings.TryGetValue(id, out text) ? text : null;
        }
    }

    public static class ConfigMgr
    {
        public static DateTime LastUIActivity { get; set; }
    }
}

namespace selmcrmi.ImportExportSettings
{
    public static class ImpExpSettingsMgr
    {
        /// <summary>This host's id.</summary>
        public static string EsmInstanceId
        {
            get { return Environment.MachineName; }
        }
    }
}

namespace selmcrmi.SQLServerAudit
{
    public enum SQLServerVersion
    {
        Sql2000
    }

    public class SQLDatabaseInfo
    {
        public string Name { get; set; }
        public bool ScanEnabled { get; set; }
    }

    public class SQLServerInfo
    {
        public string Name { get; set; }
        public bool Enabled { get; set; }
        public bool InheritProcessing { get; set; }
        public bool InheritSettings { get; set; }
        public bool InheritCredentials { get; set; }
        public bool ArchiveAll { get; set; }
        public bool ProcessAllEvents { get; set; }
        public bool ProcessSecurityEventsOnly { get; set; }
        public bool ProcessSelectedDatabasesEventsOnly { get; set; }
        public bool SQLServerAuth { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public List<SQLDatabaseInfo> Databases { get; set; } = new List<SQLDatabaseInfo>();
    }

    public class SQLGroupInfo
    {
        public SQLServerVersion SqlServerType { get; set; }
        public bool Enabled { get; set; }
        public bool ArchiveAll { get; set; }
        public bool ProcessAllEvents { get; set; }
        public bool ProcessSecurityEventsOnly { get; set; }
        public bool SqlServerAuth { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        /// <summary>The working week: 7 x 24 characters '0' or '1', Monday first.</summary>
        public string NormalOperationTime { get; set; } = new string('0', 7 * 24);
        public List<SQLServerInfo> Servers { get; set; } = new List<SQLServerInfo>();
    }

    public class SQLServerAuditSettings
    {
        public List<SQLGroupInfo> Groups { get; set; } = new List<SQLGroupInfo>();

        public SQLServerInfo LookupServerByName(string name)
        {
            SQLGroupInfo group = LookupGroupByServerName(name);
            return group == null ? null : group.Servers.Find(s => String.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public SQLGroupInfo LookupGroupByServerName(string name)
        {
            return Groups.Find(g => g.Servers.Exists(s => String.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase)));
        }
    }

    /// <summary>The SQL Server audit settings, kept as XML in the data folder.</summary>
    public static class SQLServerAuditSettingsMgr
    {
        public const string SettingsFileName = "SQLServerAuditSettings.xml";

        private static string SettingsPath
        {
            get { return Path.Combine(new GlobalConfig().DataFolder, SettingsFileName); }
        }

        public static SQLServerAuditSettings LoadSettings()
        {
            if (!File.Exists(SettingsPath))
            {
                return null;
            }
            using (FileStream stream = File.OpenRead(SettingsPath))
            {
                return (SQLServerAuditSettings)new XmlSerializer(typeof(SQLServerAuditSettings)).Deserialize(stream);
            }
        }

        public static DateTime GetLastModTime()
        {
            return File.GetLastWriteTime(SettingsPath);
        }
    }

    /// <summary>Reads a working week: this[day, hour] is true where the week holds '1' (day 0 is Monday).</summary>
    public class NormalOpTimeEncoder
    {
        private readonly string week;

        public NormalOpTimeEncoder(string week)
        {
            this.week = week;
        }

        public bool this[int day, int hour]
        {
            get { return week[day * 24 + hour] == '1'; }
        }
    }
}

namespace selmcrmi.DataStructure
{
    public enum LogType
    {
        SQLServerAudit
    }

    public class LogTableInfo
    {
        public string LogName { get; set; }
    }
}

namespace selmcrmi.DbStructure
{
    public static class DbStructureInfo
    {
        public static List<LogTableInfo> GetLogTablesInfo(LogType logType)
        {
            return new List<LogTableInfo> { new LogTableInfo { LogName = "SQL Server" } };
        }
    }
}

namespace selmcrmi.Performance
{
    /// <summary>The host's throttle; the stand-in only yields the processor.</summary>
    public static class PerformanceAdjust
    {
        public static void Delay()
        {
            Thread.Yield();
        }
    }
}
