// Stand-in for SMO's TraceServer, used as the reader of a live trace.
// The profile file lists the traced columns, one "Name Type" a line (String, Int32, Int64, DateTime
// or Byte[]). The trace is trace.txt in the SQL Server stand-in's data folder, named by the
// environment variable SQLSERVER_STANDIN_DATA: one event a line, tab-separated Name=Value pairs,
// Byte[] values as 0x hex. Read gives the events appended after InitializeAsReader.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using Microsoft.SqlServer.Management.Common;

namespace Microsoft.SqlServer.Management.Trace
{
    public class TraceServer
    {
        public const string DataFolderVariable = "SQLSERVER_STANDIN_DATA";
        public const string TraceFileName = "trace.txt";

        private readonly object sync = new object();
        private readonly List<string> names = new List<string>();
        private readonly List<Type> types = new List<Type>();
        private readonly StringBuilder pending = new StringBuilder();
        private object[] values;
        private StreamReader trace;
        private bool stopped;

        public int FieldCount
        {
            get { return names.Count; }
        }

        public bool IsClosed { get; private set; }

        /// <summary>
        /// Unlike SMO, which starts a trace on the server that the connection names and takes its
        /// columns from a trace template, this stub ignores the connection argument and contacts no
        /// server: it reads the column names and types from a text file and follows the trace file
        /// from its current end.
        /// </summary>
        public void InitializeAsReader(SqlConnectionInfo connection, string profileFile)
        {
            foreach (string line in File.ReadAllLines(profileFile))
            {
                string[] parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 2)
                {
                    names.Add(parts[0]);
                    types.Add(Type.GetType("System." + parts[1], true));
                }
            }
            string traceFile = Path.Combine(Environment.GetEnvironmentVariable(DataFolderVariable), TraceFileName);
            FileStream stream = new FileStream(traceFile, FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            stream.Seek(0, SeekOrigin.End);
            trace = new StreamReader(stream);
        }

        /// <summary>Waits for the next event; false once the trace is paused, stopped or closed.</summary>
        public bool Read()
        {
            while (true)
            {
                lock (sync)
                {
                    int c;
                    while (!stopped && (c = trace.Read()) != -1)
                    {
                        if (c != '\n')
                        {
                            pending.Append((char)c);
                            continue;
                        }
                        string line = pending.ToString().TrimEnd('\r');
                        pending.Length = 0;
                        if (line.Trim().Length > 0)
                        {
                            Parse(line);
                            return true;
                        }
                    }
                    if (stopped)
                    {
                        return false;
                    }
                }
                Thread.Sleep(50);
            }
        }

        private void Parse(string line)
        {
            values = new object[names.Count];
            foreach (string pair in line.Split('\t'))
            {
                int split = pair.IndexOf('=');
                int i = split < 0 ? -1 : names.FindIndex(n => String.Equals(n, pair.Substring(0, split), StringComparison.OrdinalIgnoreCase));
                if (i >= 0)
                {
                    values[i] = ToFieldType(pair.Substring(split + 1), types[i]);
                }
            }
        }

        private static object ToFieldType(string text, Type type)
        {
            if (type == typeof(byte[]))
            {
                string hex = text.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? text.Substring(2) : text;
                byte[] bytes = new byte[hex.Length / 2];
                for (int i = 0; i < bytes.Length; i++)
                {
                    bytes[i] = Convert.ToByte(hex.Substring(2 * i, 2), 16);
                }
                return bytes;
            }
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        public string GetName(int ordinal)
        {
            return names[ordinal];
        }

        public Type GetFieldType(int ordinal)
        {
            return types[ordinal];
        }

        public object GetValue(int ordinal)
        {
            return values[ordinal];
        }

        public string GetString(int ordinal)
        {
            return (string)values[ordinal];
        }

        public void Pause()
        {
            lock (sync)
            {
                stopped = true;
            }
        }

        /// <summary>
        /// Stop only pauses the reader here, exactly as Pause does, while in SMO Stop ends the
        /// trace on the server.
        /// </summary>
        public void Stop()
        {
            Pause();
        }

        public void Close()
        {
            lock (sync)
            {
                stopped = true;
                IsClosed = true;
                if (trace != null)
                {
                    trace.Dispose();
                }
            }
        }
    }
}
