/*
 * Moves objects of type T to and from a database through the XML mappings, binding values by
 * reflection through each command's dbMember-to-member pairs. Select fills a new object from the
 * first row of a text query built from the keys. Execute runs a derived stored procedure once per
 * object and copies the parameter values back. The single-object overloads wrap the object in a
 * list before forwarding to Execute, and FetchData runs raw text without parameters.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Collections.Generic;
using System.Collections;
using System.Reflection;

namespace Research
{
    public class ObjectStore<T>
    {
        public static T Select(string cnHint, params object[] keys)
        {
            Type type = typeof(T);
            // T needs a public parameterless constructor for Activator.CreateInstance.
            T obj = (T)Activator.CreateInstance(type);

            string[] fullName = type.ToString().Split('.');
            // Only the last segment of the full name names the file, so Shop.Customer reads
            // Customer.xml.
            string mappingFile = fullName[fullName.Length - 1] + ".xml";

            MappingStore ms = new MappingStore(mappingFile);
            // Looks the mapping up by the type's namespace-qualified name, as Execute does.
            MappingInfo mi = ms.GetMappingInfo(type.ToString());
            CommandInfo ci = mi.Commands["Select"];

            // The command text is a format string whose placeholders take the keys in order.
            DataTable dt = _fetchData(cnHint, ci.CommandText, keys);

            foreach (DataColumn dc in dt.Columns)
            {
                // Every returned column must be mapped, or this lookup throws
                // KeyNotFoundException.
                string memberName =  ci.ParamMappings[dc.ColumnName];
                // Non-public instance fields and public properties are matched, and when both
                // exist, both are set.
                FieldInfo fi = type.GetField(memberName, BindingFlags.NonPublic | BindingFlags.Instance);
                PropertyInfo pi = type.GetProperty(memberName);

                if (fi == null && pi == null) throw new Exception("Invalid mapping");

                object colValue = null;
                // Only the first row is read, so at least one row must come back; DBNull becomes
                // null.
                if( dt.Rows[0][dc] != DBNull.Value ) colValue = dt.Rows[0][dc];

                if (fi != null) fi.SetValue(obj, colValue);
                if (pi != null) pi.SetValue(obj, colValue, null);
            }

            return obj;
        }

        #region Overloaded Methods
        /// <summary>
        /// Returns the elapsed-time string from Execute; Update and Delete discard it.
        /// </summary>
        public static string Insert(string cnHint, IList<T> objs)
        {
            return Execute(objs, cnHint, "Insert");
        }

        public static void Update(string cnHint, IList<T> objs)
        {
            Execute(objs, cnHint, "Update");
        }

        public static void Delete(string cnHint, IList<T> objs)
        {
            Execute(objs, cnHint, "Delete");
        }

        public static string Insert(string cnHint, T obj)
        {
            IList<T> objs = new List<T>();
            objs.Add(obj);

            return Execute(objs, cnHint, "Insert");
        }

        public static void Update(string cnHint, T obj)
        {
            IList<T> objs = new List<T>();
            objs.Add(obj);

            Execute(objs, cnHint, "Update");
        }

        public static void Delete(string cnHint, T obj)
        {
            IList<T> objs = new List<T>();
            objs.Add(obj);

            Execute(objs, cnHint, "Delete");
        }
        #endregion

        public static DataTable FetchData(string cnHint, string cmdText)
        {
            // This command comes from the plain overload, so it has no derived parameters and runs
            // as text.
            using (DbConnection cn = DbConnectionStore.TheInstance.GetConnection(cnHint))
            using (DbCommand cmd = DbCommandStore.TheInstance.GetCommand(cnHint))
            {
                cmd.CommandText = cmdText;
                cmd.Connection = cn;

                DbDataReader dr = cmd.ExecuteReader();

                DataTable dt = new DataTable();
                dt.Load(dr);

                dr.Close();

                return dt;
            }
        }

        private static DataTable _fetchData(string cnHint, string cmdFormat, object[] keys)
        {
            // A null keys array, as when params receives an explicit null, is treated as no keys.
            if (keys == null) keys = new object[0];

            bool isOracle = DbConnectionStore.TheInstance.GetConnectionStringSettings(cnHint).ProviderName == "System.Data.OracleClient";

            using (DbConnection cn = DbConnectionStore.TheInstance.GetConnection(cnHint))
            using (DbCommand cmd = DbCommandStore.TheInstance.GetCommand(cnHint))
            {
                // On SqlClient, text "SELECT * FROM Customer WHERE Id = {0}" with keys [42] gives
                // parameter @p0 = 42 and text "... WHERE Id = @p0"; on Oracle the parameter is p0
                // and the marker :p0.
                object[] markers = new object[keys.Length];

                for (int i = 0; i < keys.Length; i++)
                {
                    DbParameter par = cmd.CreateParameter();
                    par.ParameterName = isOracle ? "p" + i : "@p" + i;
                    par.Value = keys[i] ?? DBNull.Value;
                    cmd.Parameters.Add(par);
                    markers[i] = isOracle ? ":p" + i : "@p" + i;
                }

                // Because the text goes through string.Format, literal braces in the mapping must
                // be doubled, and a placeholder index beyond the key count throws FormatException.
                cmd.CommandText = string.Format(cmdFormat, markers);
                cmd.Connection = cn;

                DbDataReader dr = cmd.ExecuteReader();

                DataTable dt = new DataTable();
                dt.Load(dr);

                dr.Close();

                return dt;
            }
        }

        public static string Execute(IList<T> objs, string cnHint, string cmdName)
        {
            // The timing covers the mapping load, the connection open and every execution.
            DateTime timeBefore = DateTime.Now;

            Type type = typeof(T);
            string mappingFile = type.Name + ".xml";

            MappingStore ms = new MappingStore(mappingFile);
            MappingInfo mi = ms.GetMappingInfo(type.ToString());
            CommandInfo ci = mi.Commands[cmdName];

            using (DbConnection cn = DbConnectionStore.TheInstance.GetConnection(cnHint))
            {
                // A copy of the cached command, so other calls never overwrite its connection and
                // parameter values.
                DbCommand cmd = DbCommandStore.TheInstance.GetCommand(cnHint, ci.CommandText);
                cmd.Connection = cn;

                // An empty list opens a connection but runs nothing. For each object, parameters
                // are filled, the procedure runs, and mapped parameters are written back so output
                // values reach the object.
                foreach (T obj in objs)
                {
                    _setParamValues(obj, cmd, ci);
                    cmd.ExecuteNonQuery();
                    _getParamValues(obj, cmd, ci);
                }
            }

            TimeSpan diffTime = DateTime.Now - timeBefore;

            // Returns TimeSpan text such as "00:00:00.0156250".
            return diffTime.ToString();            
        }

        private static void _setParamValues(T obj, DbCommand cmd, CommandInfo cmdInfo)
        {
            foreach (DbParameter par in cmd.Parameters)
            {
                // Lookups use the provider's derived parameter names, so mapping keys must match
                // them exactly, for example with SqlClient's @ prefix; unmapped parameters keep
                // the value they already hold.
                if (!cmdInfo.ParamMappings.ContainsKey(par.ParameterName))
                    continue;

                string memberName = cmdInfo.ParamMappings[par.ParameterName];
                Object value = DBNull.Value;

                Type type = typeof(T);
                FieldInfo fi = type.GetField(memberName, BindingFlags.NonPublic | BindingFlags.Instance);
                PropertyInfo pi = type.GetProperty(memberName);

                if (fi == null && pi == null) throw new Exception("Invalid mapping");

                if (fi != null) value = fi.GetValue(obj);
                // When both a field and a property match, the property's value wins because it is
                // read last.
                if (pi != null) value = pi.GetValue(obj, null);

                // Null members are sent as DBNull.
                if (value == null) value = DBNull.Value;

                par.Value = value;
            }
        }

        private static void _getParamValues(T obj, DbCommand cmd, CommandInfo cmdInfo)
        {
            foreach (DbParameter par in cmd.Parameters)
            {
                if (!cmdInfo.ParamMappings.ContainsKey(par.ParameterName))
                    continue;

                string memberName = cmdInfo.ParamMappings[par.ParameterName];
                Object value = null;

                Type type = typeof(T);
                FieldInfo fi = type.GetField(memberName, BindingFlags.NonPublic | BindingFlags.Instance);
                PropertyInfo pi = type.GetProperty(memberName);

                if (fi == null && pi == null) throw new Exception("Invalid mapping");

                // Every mapped parameter, including input ones, is copied back, with DBNull turned
                // into null.
                if (par.Value != DBNull.Value) value = par.Value;

                if (fi != null) fi.SetValue(obj, value);
                if (pi != null) pi.SetValue(obj, value, null);
            }
        }
    }
}
