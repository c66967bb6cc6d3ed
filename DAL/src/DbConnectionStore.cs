/*
 * Resolves the connection-string entry named by the DBName app setting and opens new connections
 * from it through the matching provider factory. GetConnectionStringSettings is also how
 * DbCommandStore and Query learn which provider is in use.
 */
using System.Data.Common;
using System.Data.OracleClient;
using System.Data.SqlClient;
using System.Configuration;
using System.Web.Configuration;

namespace DAL
{
    public class DbConnectionStore
    {
        //connectionStrings中使用的连接名
        public static readonly string DBNAME = WebConfigurationManager.AppSettings["DBName"];

        private DbConnectionStore() { }

        public static DbConnectionStore TheInstance = new DbConnectionStore();

        public DbConnection GetConnection()
        {
            //根据当前DbName得到相应的工厂ProviderName,得到该工厂创建的实例
            ConnectionStringSettings connStrSetting = TheInstance.GetConnectionStringSettings();
            DbProviderFactory factory = DbProviderFactories.GetFactory(connStrSetting.ProviderName);
            DbConnection conn = factory.CreateConnection();
            conn.ConnectionString = connStrSetting.ConnectionString;
            // The connection is returned already open; the caller owns it and must close or
            // dispose it.
            conn.Open();
            return conn;
        }

        public ConnectionStringSettings GetConnectionStringSettings()
        {
            //利用webconfigmanager取得当前app下的connectionString section
            ConnectionStringsSection sec = WebConfigurationManager.GetSection("connectionStrings") as ConnectionStringsSection;
            ConnectionStringSettingsCollection connStrSettings = sec.ConnectionStrings;
            // An unknown name gives null here, and callers then fail with a NullReferenceException
            // when they read ProviderName.
            ConnectionStringSettings connStrSetting = connStrSettings[DBNAME];

            return connStrSetting;
        }
    }
}
