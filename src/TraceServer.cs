/*
 * Exposes a trace reader that is created and reached only through reflection. The base constructor
 * is given an assembly name and a type name, and every member here forwards by name to that object
 * through GetProperty or Invoke. Callers set it up with InitializeAsReader, then call Read
 * repeatedly and fetch columns by ordinal.
 */
using System;
namespace SQLCollector
{
    public class TraceServer : BaseReflection
    {
        /// <summary>
        /// Holds the reflected instance so property reads can pass it to GetProperty.
        /// </summary>
        private Object trace = null;
        public TraceServer() : base("Microsoft.SqlServer.ConnectionInfo", "Microsoft.SqlServer.Management.Trace.TraceServer")
        {
            new BaseReflection("Microsoft.SqlServer.Smo");
            trace = this.Instance;
         }

        public int FieldCount
        {
            // The cast unboxes the returned object, so a different runtime type throws
            // InvalidCastException.
            get { return (int)GetProperty(trace, "FieldCount"); }
        }
        public bool IsClosed
        {
            get { return (bool)GetProperty(trace, "IsClosed"); }
        }
        public void Close()
        {
            Invoke("Close", new Object[0]);
        }
        public Type GetFieldType(int ordinal)
        {
            return (Type)Invoke("GetFieldType", new Object[] { ordinal });
        }
        public String GetName(int ordinal)
        {
            return (String)Invoke("GetName", new Object[] { ordinal });
        }
        public String GetString(int ordinal)
        {
            return (String)Invoke("GetString", new Object[] { ordinal });
        }
        public Object GetValue(int ordinal)
        {
            return Invoke("GetValue", new Object[] { ordinal });
        }
        public void InitializeAsReader(SqlConnectionInfo connection, string traceFile)
        {
            // Passes the wrapped connection's Instance rather than the wrapper, so the reflected
            // method receives the underlying object.
            Invoke("InitializeAsReader", new Object[] { connection.Instance, traceFile });
        }
        public void Pause()
        {
            Invoke("Pause", new Object[0]);
        }
        public bool Read()
        {
            return (bool)Invoke("Read", new Object[0]);
        }
        public void Stop()
        {
            Invoke("Stop", new Object[0]);
        }

    }
}
