/*
 * Builds stored-procedure commands for the configured provider and caches one template per command
 * text. On the first request for a text, it creates the command through the provider factory,
 * derives the procedure's parameters over the caller's connection, and stores a clone of the
 * result. Later requests clone that template and only rebind the connection and transaction. The
 * parameterless overload returns a bare command for ad hoc text. Both overloads read the provider
 * name from DbConnectionStore on every call.
 */
using System;
using System.Collections.Generic;
using System.Data;

using System.Data.Common;
using System.Data.SqlClient;
using System.Data.OracleClient;

namespace DAL
{
    /// <summary>
    /// Caches one prepared command per command text for the process lifetime and hands each caller
    /// its own copy, bound to the caller's connection and transaction.
    /// </summary>
    public class DbCommandStore
    {
        /// <summary>
        /// Keyed by command text. Its values are templates that are only ever cloned, never handed
        /// out, so callers can fill in parameter values without changing the cache.
        /// </summary>
        private Dictionary<string, DbCommand> _commandCache = new Dictionary<string, DbCommand>();        

        private DbCommandStore() { }

        public static DbCommandStore TheInstance = new DbCommandStore();

        /// <summary>
        /// Returns a command with no connection, text or parameters; the caller sets all three, as
        /// Query.FillDataTable does.
        /// </summary>
        public DbCommand PrepareCommand()
        {
            //利用DbConnectionStore的方法得到ProviderName==>得到工厂类生成Command对象返回
            System.Configuration.ConnectionStringSettings connStrSetting = DbConnectionStore.TheInstance.GetConnectionStringSettings();
            DbProviderFactory factory = DbProviderFactories.GetFactory(connStrSetting.ProviderName);
            return factory.CreateCommand();
        }

        public DbCommand PrepareCommand(DbConnection conn, IDbTransaction trans, string cmdText)
        {
            DbCommand cmd = null;
            lock (_commandCache)
            {
                if (_commandCache.ContainsKey(cmdText)) cmd = (DbCommand)((ICloneable)_commandCache[cmdText]).Clone();//如果知道command在CommandCache中,则不需再设置参数列表与Command对象
            }
            if (null != cmd)
            {
                cmd.Connection = conn;
                cmd.Transaction = (DbTransaction)trans;
                return cmd;
            }

            #region 组织command

            System.Configuration.ConnectionStringSettings connStrSetting = DbConnectionStore.TheInstance.GetConnectionStringSettings();
            DbProviderFactory factory = DbProviderFactories.GetFactory(connStrSetting.ProviderName);
            cmd = factory.CreateCommand();

            //关联Connection
            cmd.Connection = conn;

            //关联transaction
            if (null != trans) cmd.Transaction = (DbTransaction)trans;//要先关联Connection

            //创建Command
            cmd.CommandText = cmdText;
            // The text is treated as a procedure name. DeriveParameters asks the server for that
            // procedure's parameters through cmd's connection, so conn should already be open.
            cmd.CommandType = CommandType.StoredProcedure;
            //创建Parameter
            switch (connStrSetting.ProviderName)
            {
                case "System.Data.SqlClient":
                    SqlCommandBuilder.DeriveParameters((SqlCommand)cmd);
                    break;
                case "System.Data.OracleClient":
                    OracleCommandBuilder.DeriveParameters((OracleCommand)cmd);
                    break;
                default:
                    throw new NotSupportedException("We may consider other providers in the future. Please let us know.");
            }

            //把command cache起来.每一个cmd只需要创建一次.以后可以直接调用.
            lock (_commandCache)
            {
                // A clone goes into the cache so that the returned cmd, which the caller fills and
                // executes, stays separate from the template. If two threads miss the cache at the
                // same time, each derives parameters, and the indexer keeps whichever one stores
                // last.
                _commandCache[cmdText] = (DbCommand)((ICloneable)cmd).Clone();
            }

            #endregion

            return cmd;
        }
    }
}
