/*
 * Looks up a named entry in the web configuration's connectionStrings section and opens a
 * connection through the provider factory that entry names. The single shared instance is used by
 * DbCommandStore and ObjectStore.
 */
using System.Web;
using System.Web.Configuration;
using System.Web.Compilation;
using System.Configuration;
using System.Data.Common;
using System.Data.SqlClient;
using System.Data.OracleClient;

namespace Research
{
    public class DbConnectionStore
    {
        public static DbConnectionStore TheInstance = new DbConnectionStore();

        private DbConnectionStore()
        {
        }

        /// <summary>
        /// Returns a connection that is already open; the caller owns it and must dispose it.
        /// </summary>
        public DbConnection GetConnection(string cnHint)
        {
            ConnectionStringSettings css = TheInstance.GetConnectionStringSettings(cnHint);
            DbProviderFactory factory = DbProviderFactories.GetFactory(css.ProviderName);
            DbConnection cn = factory.CreateConnection();

            cn.ConnectionString = css.ConnectionString;
            cn.Open();

            return cn;
        }

        public ConnectionStringSettings GetConnectionStringSettings(string cnHint)
        {
            ConnectionStringsSection css = WebConfigurationManager.GetSection("connectionStrings") as ConnectionStringsSection;
            ConnectionStringSettingsCollection csscol = css.ConnectionStrings;

            // An unknown name yields null here, so callers such as GetConnection throw when they
            // read ProviderName.
            ConnectionStringSettings cs = csscol[cnHint];

            return cs;
        }
    }
}
