using System.Collections.Generic ;
using System.Web;
using System.Web.Configuration;
using System.Web.Compilation;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Data.OracleClient;

namespace Research
{
    /// <summary>
    /// Singleton that builds stored-procedure commands and caches them by command text for reuse
    /// across calls.
    /// </summary>
    public class DbCommandStore
    {
        public static DbCommandStore TheInstance = new DbCommandStore();

        private Dictionary<string, DbCommand> _commandCache = new Dictionary<string, DbCommand>();

        private DbCommandStore()
        {
        }

        /// <summary>
        /// Returns a fresh, uncached command with no text or parameters, for ad hoc SQL.
        /// </summary>
        public DbCommand GetCommand(string cnHint)
        {
            ConnectionStringSettings css = DbConnectionStore.TheInstance.GetConnectionStringSettings(cnHint);
            DbProviderFactory factory = DbProviderFactories.GetFactory(css.ProviderName);

            return factory.CreateCommand();
        }

        /// <summary>
        /// The cache lookup tests the trimmed text but reads and stores the untrimmed key, so text
        /// with surrounding whitespace is never found and a second Add with the same key throws.
        /// </summary>
        public DbCommand GetCommand(string cnHint, string cmdText)
        {
            if (_commandCache.ContainsKey(cmdText.Trim()))
                return _commandCache[cmdText];

            DbCommand cmd = null;

            ConnectionStringSettings css = DbConnectionStore.TheInstance.GetConnectionStringSettings(cnHint);
            DbProviderFactory factory = DbProviderFactories.GetFactory(css.ProviderName);
            cmd = factory.CreateCommand();

            // A live connection is needed only while deriving parameters; the cached command keeps
            // a reference to this connection after it is disposed, so callers must assign their
            // own.
            using (DbConnection cn = factory.CreateConnection())
            {
                cn.ConnectionString = css.ConnectionString.Trim();
                cn.Open();

                cmd.CommandText = cmdText;
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Connection = cn;
                
                //*********************************************************************************************
                // We need to extract DbCommand to appropriate object depending upon provider (Sql or Oracle)
                // and call the method DeriveParameters
                //*********************************************************************************************
                switch (css.ProviderName)
                {
                    // DeriveParameters queries the server for the procedure's parameter list, so
                    // parameter names come from the database, not the mapping file.
                    case "System.Data.SqlClient":
                        SqlCommandBuilder.DeriveParameters((SqlCommand)cmd);
                        break;
                    case "System.Data.OracleClient":
                        OracleCommandBuilder.DeriveParameters((OracleCommand)cmd);
                        break;
                    default:
                        throw new System.NotSupportedException("We may consider other providers in the future. Please let us know.");
                }
            }
            // The dictionary is shared and unsynchronised, so concurrent requests can race on this
            // Add.
            _commandCache.Add(cmdText, cmd);

            return cmd;
        }
    }
}
