/*
 * Runs the collector end to end against SqlServerStandIn, a process started under mono on a free
 * loopback port; it reads its database list from databases.txt and its trace events from trace.txt
 * in a new temp folder. One fixture serves every ScanTests test, while xUnit builds a new
 * ScanTests, and so a new collector, per test. Each test writes an XML settings file, sends
 * ReadSettingsAndScan, appends tab-separated events, sends StopScan and reads what the collector
 * printed. Console output is captured in a StringWriter and searched for scan messages, statistics
 * and lines starting with "row ".
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Serialization;
using CollectorProtocols.DataObjects;
using selmcrmi;
using selmcrmi.SQLServerAudit;
using SQLCollector;
using Xunit;

namespace CollectorTests
{
    /// <summary>The SQL Server stand-in on a free port, with its databases and trace in a new folder.</summary>
    public sealed class SqlServerStandIn : IDisposable
    {
        /// <summary>
        /// Line n of databases.txt is database ID n in the events: the tests expect 1 to name
        /// master, 2 Sales, 3 HR, and 4 the Archive line that one test appends.
        /// </summary>
        public static readonly string[] Databases = { "master", "Sales", "HR" };
        public readonly string DataFolder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        public readonly int Port;
        private readonly Process process;

        public SqlServerStandIn()
        {
            Directory.CreateDirectory(DataFolder);
            File.WriteAllLines(Path.Combine(DataFolder, "databases.txt"), Databases);
            // Binding port 0 lets the OS pick a free port; the listener is stopped at once so the
            // started process can take that port.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            Port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            // The process gets the port, the sa login with password secret (which Server() reuses)
            // and the quoted data folder.
            process = Process.Start(new ProcessStartInfo("mono", "SqlServerStandIn.exe " + Port + " sa secret \"" + DataFolder + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
            });
            // Blocks until the process writes its first output line, so no test connects before it
            // has printed.
            process.StandardOutput.ReadLine();
            Environment.SetEnvironmentVariable("SQLSERVER_STANDIN_DATA", DataFolder);
            // BaseReflection finds the SMO stand-ins in assembly/GAC_MSIL under the current folder.
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
        }

        public void Dispose()
        {
            process.Kill();
            Directory.Delete(DataFolder, true);
        }
    }

    public class ScanTests : IClassFixture<SqlServerStandIn>, IDisposable
    {
        /// <summary>
        /// The first test expects this hex SID to appear as S-1-5-21-1-2-3-1000, while the short
        /// 0x01AB is printed unchanged.
        /// </summary>
        private const string Sid = "0x010500000000000515000000010000000200000003000000E8030000";
        /// <summary>
        /// Static because each test gets a new instance; the count keeps every settings write later
        /// than the one before, across tests.
        /// </summary>
        private static int settingsWrites;
        private readonly SqlServerStandIn sqlServer;
        private readonly SQLCollector.SQLCollector collector = new SQLCollector.SQLCollector();
        private readonly StringWriter output = new StringWriter();
        private readonly TextWriter console = Console.Out;
        private readonly string settingsFile = Path.Combine(new GlobalConfig().DataFolder, SQLServerAuditSettingsMgr.SettingsFileName);

        public ScanTests(SqlServerStandIn sqlServer)
        {
            this.sqlServer = sqlServer;
            // Scans print from other threads, so the capture writer is wrapped to serialize their
            // writes.
            Console.SetOut(TextWriter.Synchronized(output));
            Assert.Equal(0UL, collector.Initialize(new ConfigurationObject()));
        }

        public void Dispose()
        {
            collector.UnInitialize(null);
            Console.SetOut(console);
            File.Delete(settingsFile);
            // Resets the database list, which the database test extends with Archive.
            File.WriteAllLines(Path.Combine(sqlServer.DataFolder, "databases.txt"), SqlServerStandIn.Databases);
        }

        [Fact]
        public void ScanHandsTheEventsToTheLogicAndTheStatisticsToTheMonitor()
        {
            Scan(Server());
            // RunningCollectors is looked up by the upper-cased server name.
            SQLEngine engine = (SQLEngine)collector.RunningCollectors[Name.ToUpperInvariant()];
            Append("EventClass=Audit Login\tDatabaseID=2\tLoginName=sa\tLoginSid=" + Sid + "\tStartTime=2026-12-01 10:30:00",
                "EventClass=SQL:BatchCompleted\tDatabaseID=1\tLoginSid=0x01AB\tTextData=select 1");

            Stop("MessagesCount=2, MessagesRejected=0");

            string[] rows = Rows();
            Assert.Equal(2, rows.Length);
            Assert.Contains("log format=sql", rows[0]);
            Assert.Contains("monitored machine=" + Name, rows[0]);
            Assert.Contains("event class=Audit Login", rows[0]);
            Assert.Contains("login name=sa", rows[0]);
            Assert.Contains("login sid=S-1-5-21-1-2-3-1000", rows[0]);
            Assert.Contains("start time=2026-12-01 10:30:00", rows[0]);
            Assert.Contains("database name=Sales", rows[0]);
            Assert.Contains("login sid=0x01AB", rows[1]);
            Assert.Contains("text data=select 1", rows[1]);
            Assert.Contains("database name=master", rows[1]);
            Assert.Contains("ScannedMessages=2", output.ToString());
            // StopScan is expected to close the trace reader as well as print the statistics.
            Assert.True(engine.TraceServerReader.IsClosed);
        }

        [Fact]
        public void SecurityScanKeepsOnlyAuditEvents()
        {
            SQLServerInfo server = Server();
            // With all events off and security only on, the BatchCompleted event is rejected and
            // the Audit Logout kept, hence 1 kept and 1 rejected.
            server.ProcessAllEvents = false;
            server.ProcessSecurityEventsOnly = true;
            Scan(server);
            Append("EventClass=SQL:BatchCompleted\tDatabaseID=1", "EventClass=Audit Logout\tDatabaseID=1\tLoginName=sa");

            Stop("MessagesCount=1, MessagesRejected=1");

            Assert.Contains("event class=Audit Logout", Rows().Single());
            // A filtered event hands on no packet: the statistics come once, with the kept row.
            Assert.Single(output.ToString().Split('\n'), line => line.StartsWith("monitor ServerMessageInfo"));
        }

        [Fact]
        public void ScanWhoseSettingsCannotBeReadStillKeepsEvents()
        {
            // The engine is started without a settings file, since Dispose deleted it and this
            // test writes none; the test expects it to keep events anyway and report in work
            // hours=0.
            SQLEngine engine = new SQLEngine(collector);
            engine.SqlOrder = new SQLOrder { sqlServer = Name, esmInstanceID = "test", scanAllEvents = true, useSQLAuthentication = true, userName = "sa", password = "secret" };
            new Thread(engine.StartSQLScan).Start();
            WaitFor("scan started on server " + Name);
            Append("EventClass=Audit Login\tDatabaseID=1");

            Stop("MessagesCount=1, MessagesRejected=0");

            Assert.Contains("in work hours=0", Rows().Single());
        }

        [Fact]
        public void DatabaseScanKeepsTheSelectedDatabasesAndLearnsNewOnes()
        {
            SQLServerInfo server = Server();
            server.ProcessAllEvents = false;
            server.ProcessSelectedDatabasesEventsOnly = true;
            // HR is enabled, Sales disabled, and Archive enabled but not yet in databases.txt.
            server.Databases.Add(new SQLDatabaseInfo { Name = "HR", ScanEnabled = true });
            server.Databases.Add(new SQLDatabaseInfo { Name = "Sales", ScanEnabled = false });
            server.Databases.Add(new SQLDatabaseInfo { Name = "Archive", ScanEnabled = true });
            Scan(server);
            // ID 3 (HR) is kept and ID 2 (Sales) is rejected.
            Append("EventClass=SQL:BatchCompleted\tDatabaseID=3", "EventClass=SQL:BatchCompleted\tDatabaseID=2");
            File.AppendAllText(Path.Combine(sqlServer.DataFolder, "databases.txt"), "Archive\n");
            Append("EventClass=Object:Created\tObjectType=2\tDatabaseID=1", "EventClass=SQL:BatchCompleted\tDatabaseID=4");

            Stop("MessagesCount=2, MessagesRejected=2");

            string[] rows = Rows();
            Assert.Equal(2, rows.Length);
            Assert.Contains("database name=HR", rows[0]);
            Assert.Contains("database name=Archive", rows[1]);
        }

        [Fact]
        public void ServersDisabledOrRemovedInNewSettingsStopTheirScans()
        {
            SQLServerInfo disabled = Server();
            SQLServerInfo removed = Server();
            // Same port under another host name, so the collector runs it as a second server.
            removed.Name = "127.0.0.1," + sqlServer.Port;
            Scan(disabled, removed);
            // Scan waits only for the first server's start message.
            WaitFor("scan started on server " + removed.Name);

            disabled.Enabled = false;
            // The new settings list only the disabled server, so the second one counts as removed.
            WriteSettings(disabled);
            collector.ProcessData("ReadSettingsAndScan", null, false, "test", false);

            WaitFor("scan stopped on server " + Name + ": 0 events processed, 0 ignored");
            // The removed server's stop line carries its name upper-cased.
            WaitFor("scan stopped on server " + removed.Name.ToUpperInvariant() + ": 0 events processed, 0 ignored");
            Assert.Empty(collector.RunningCollectors);
        }

        [Fact]
        public void AWrongPasswordReachesTheMonitor()
        {
            SQLServerInfo server = Server();
            server.Password = "wrong";

            Scan(server);

            WaitFor("critical error: Login failed for user 'sa'.");
        }

        private string Name
        {
            get { return "localhost," + sqlServer.Port; }
        }

        private SQLServerInfo Server()
        {
            return new SQLServerInfo { Name = Name, Enabled = true, ProcessAllEvents = true, SQLServerAuth = true, UserName = "sa", Password = "secret" };
        }

        private void WriteSettings(params SQLServerInfo[] servers)
        {
            SQLServerAuditSettings settings = new SQLServerAuditSettings();
            settings.Groups.Add(new SQLGroupInfo { Enabled = true, Servers = servers.ToList() });
            using (FileStream stream = File.Create(settingsFile))
            {
                new XmlSerializer(typeof(SQLServerAuditSettings)).Serialize(stream, settings);
            }
            // Each write must read as a change of the settings.
            File.SetLastWriteTime(settingsFile, DateTime.Now.AddMinutes(++settingsWrites));
        }

        private void Scan(params SQLServerInfo[] servers)
        {
            WriteSettings(servers);
            collector.ProcessData("ReadSettingsAndScan", null, false, "test", false);
            WaitFor("scan started on server " + servers[0].Name);
        }

        private void Append(params string[] events)
        {
            // Joined with newlines plus a trailing one, so each event ends as a full line.
            File.AppendAllText(Path.Combine(sqlServer.DataFolder, "trace.txt"), String.Join("\n", events) + "\n");
            // Pausing the trace drops what the scan has not read yet.
            Thread.Sleep(1500);
        }

        /// <summary>Stops the scan and waits for its statistics and rows.</summary>
        private void Stop(string statistics)
        {
            collector.ProcessData("StopScan", null, false, "test", false);
            WaitFor(statistics);
            // Extra wait after the statistics line before callers read the rows.
            Thread.Sleep(500);
        }

        private string[] Rows()
        {
            return output.ToString().Split('\n').Where(line => line.StartsWith("row ")).ToArray();
        }

        private void WaitFor(string text)
        {
            // Polls every 100 ms for up to 200 tries, about 20 seconds, then fails with the whole
            // captured output in the message.
            for (int i = 0; i < 200 && !output.ToString().Contains(text); i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(output.ToString().Contains(text), "missing \"" + text + "\" in:\n" + output);
        }
    }
}
