// Stand-in for SMO's SqlConnectionInfo: the settings of one connection to SQL Server.
using System.Data.SqlClient;

namespace Microsoft.SqlServer.Management.Common
{
    public class SqlConnectionInfo
    {
        public string ServerName { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public bool UseIntegratedSecurity { get; set; }
        /// <summary>In seconds.</summary>
        public int ConnectionTimeout { get; set; }

        public string ConnectionString
        {
            get
            {
                SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
                builder.DataSource = ServerName ?? string.Empty;
                builder.IntegratedSecurity = UseIntegratedSecurity;
                builder.ConnectTimeout = ConnectionTimeout;
                if (!UseIntegratedSecurity)
                {
                    builder.UserID = UserName ?? string.Empty;
                    builder.Password = Password ?? string.Empty;
                }
                return builder.ConnectionString;
            }
        }
    }
}
