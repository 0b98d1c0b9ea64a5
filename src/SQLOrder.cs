using System;
using System.Collections.Generic;

namespace SQLCollector
{
    /// <summary>
    /// What one SQLEngine scans: the server, how to log on and which events to keep.
    /// </summary>
    public class SQLOrder
    {
        public string sqlServer = String.Empty;
        public string esmInstanceID = String.Empty;
        public bool archiveOnly;
        public bool archiveToFiles;
        public List<string> databasesToScan = new List<string>();
        public bool scanSecurityOnly;
        public bool scanDatabaseEvents;
        public bool scanAllEvents;
        public bool useSQLAuthentication;
        public string userName = String.Empty;
        public string password = String.Empty;
    }
}
