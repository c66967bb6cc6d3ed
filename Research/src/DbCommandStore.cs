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
    /// Singleton that builds stored-procedure commands, caches them by command text and hands each
    /// call its own copy.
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
        /// The cache is keyed by the text as given; each call gets a copy of the cached command, so
        /// calls on other threads never share one.
        /// </summary>
        public DbCommand GetCommand(string cnHint, string cmdText)
        {
            lock (_commandCache)
            {
                if (_commandCache.ContainsKey(cmdText))
                    return (DbCommand)((System.ICloneable)_commandCache[cmdText]).Clone();
            }

            ConnectionStringSettings css = DbConnectionStore.TheInstance.GetConnectionStringSettings(cnHint);
            DbProviderFactory factory = DbProviderFactories.GetFactory(css.ProviderName);
            DbCommand cmd = factory.CreateCommand();

            // A live connection is needed only while deriving parameters; the cached command and its
            // copies keep a reference to this connection after it is disposed, so callers must
            // assign their own.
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
            lock (_commandCache)
            {
                _commandCache[cmdText] = cmd;
            }

            return (DbCommand)((System.ICloneable)cmd).Clone();
        }
    }
}
