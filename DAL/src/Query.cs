/*
 * Runs a mapped text query with optional positional keys and turns each result row into a new T.
 * Under a lock, PrepareCommandText loads T's mapping file, picks the named command and rewrites
 * its {0}, {1} placeholders into provider parameter markers. GetCollection then runs the text
 * through FillDataTable, which binds the keys as parameters, and copies each column into the T
 * member that the column name maps to. The fields _type, _cmdInfo and _keys carry state between
 * these steps.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data;
using System.Reflection;

namespace DAL
{
    public class Query<T, U> where T : new()
    {
        private Type _type;
        private T _obj;
        private CommandInfo _cmdInfo;
        private U[] _keys = new U[0];
        private readonly object _selectLock = new object();

        private Query() { }

        /// <summary>
        /// One shared instance per T,U pair keeps per-call state in fields, so Select runs one call
        /// at a time.
        /// </summary>
        public static Query<T, U> TheInstance = new Query<T, U>();

        public IList<T> Select(string cmdName, params U[] key)
        {
            // The lock covers both steps, so another call cannot replace _cmdInfo or _keys between
            // preparing the text and reading the results.
            lock (_selectLock)
            {
                string cmdText = PrepareCommandText(cmdName, key);
                return GetCollection(cmdText);
            }
        }

        /// <summary>
        /// 根据cmdText在DB上执行查询返回相应的集合对象
        /// </summary>
        /// <param name="cmdText"></param>
        /// <returns></returns>
        private IList<T> GetCollection(string cmdText)
        {
            DataTable dt = FillDataTable(cmdText);

            //因为是要返回集合,所以先准备好集合
            IList<T> results = new List<T>();

            #region 分析field与property

            for (int i = 0; i < dt.Rows.Count; i++)
            {
                T obj = new T();
                foreach (DataColumn column in dt.Columns)
                {
                    // Every returned column must be a dbMember key in the command's parameter map,
                    // or a KeyNotFoundException is thrown; a query returning column Id needs an
                    // entry with dbMember "Id".
                    string name = _cmdInfo.ParamMappings[column.ColumnName];
                    FieldInfo field = _type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);
                    PropertyInfo prop = _type.GetProperty(name);
                    if (null == field && null == prop) throw new Exception("Invalid mapping");
                    //获取数据
                    object value = null;
                    if (dt.Rows[i][column] != DBNull.Value)
                        value = dt.Rows[i][column];

                    if (null != field) field.SetValue(obj, value);
                    if (null != prop) prop.SetValue(obj, value, null);
                }
                results.Add(obj);
            }

            #endregion

            return results;
        }

        /// <summary>
        /// 根据key和cmdName准备cmdText
        /// </summary>
        /// <param name="key"></param>
        /// <param name="cmdName"></param>
        /// <returns></returns>
        private string PrepareCommandText(string cmdName, params U[] key)
        {
            //使用反射技术得到obj
            _type = typeof(T);
            // The mapping file is "<type name>.xml" and the lookup key is the type's full name,
            // "namespace.for".
            _obj = (T)Activator.CreateInstance(_type);

            //加载Mapping文件
            string mappingFile = _type.Name + ".xml";
            // A new store is built from the file on every call, so the XML is read from disk each
            // time instead of coming from MappingStore.TheInstance.
            MappingStore mappingStore = new MappingStore(mappingFile);


            MappingInfo mappingInfo = mappingStore.GetMappingInfo(_type.ToString());
            _cmdInfo = mappingInfo.Commands[cmdName];
            _keys = key;
            //获取CommandText
            if (key.Length > 0)
            {
                string cmdText = _cmdInfo.CommandText;
                if (FormatCommandText(ref cmdText, key)) return cmdText;
                else throw new Exception("Invalid mapping:Parameters's Length or CommandName is error:" + cmdName);
            }
            return _cmdInfo.CommandText;
        }

        /// <summary>
        /// 根据key格式化CommandText
        /// </summary>
        /// <param name="key"></param>
        /// <param name="cmdText"></param>
        /// <returns>是否成功</returns>
        private bool FormatCommandText(ref string cmdText, params U[] key)
        {
            for (int i = 0; i < key.Length; i++)
            {
                string tag = "{" + i + "}";
                if (!cmdText.Contains(tag))//当前key被全部使用,则终止格式化
                {
                    // Reached when there are more keys than placeholders: one key checked against
                    // text holding only {0} passes, but a second key fails at i = 1.
                    return false;
                }
                string marker = ParameterMarker(i);
                // Quoted placeholders are replaced first so that the marker is not left inside a
                // string literal. With SqlClient, "where Id='{0}' and Name={1}" with two keys
                // becomes "where Id=@p0 and Name=@p1".
                cmdText = cmdText.Replace("'" + tag + "'", marker).Replace(tag, marker);
            }
            // Catches too few keys: text with {0} and {1} and only one key still holds {1} at this
            // point. Any other '{' and '}' left in the text, such as in a literal, also fails this
            // check.
            if (cmdText.Contains("{") && cmdText.Contains("}")) return false;//判断当前key是否已经全部替换cmdtext中所有的参数,用于判断键值个数是否适合
            return true;
        }

        private string ParameterMarker(int index)
        {
            string providerName = DbConnectionStore.TheInstance.GetConnectionStringSettings().ProviderName;
            // Oracle markers use ':' and other providers use '@', each followed by p and the key
            // index, for example :p0 or @p0.
            return (providerName == "System.Data.OracleClient" ? ":" : "@") + "p" + index;
        }

        /// <summary>
        /// 根据cmdText在DB上执行相应的查询语句得到DataTable
        /// </summary>
        /// <param name="cmdText"></param>
        /// <returns></returns>
        private DataTable FillDataTable(string cmdText)
        {
            //根据cmdText在connection上执行查询 放在dataTable里返回.
            using (DbConnection conn = DbConnectionStore.TheInstance.GetConnection())
            using (DbCommand cmd = DbCommandStore.TheInstance.PrepareCommand())
            {
                cmd.CommandText = cmdText;
                cmd.Connection = conn;
                if (null != _keys)
                {
                    for (int i = 0; i < _keys.Length; i++)
                    {
                        DbParameter param = cmd.CreateParameter();
                        // The name mirrors the marker written into the text, minus a leading ':',
                        // so Oracle parameters are named p0 and SqlClient ones @p0.
                        param.ParameterName = ParameterMarker(i).TrimStart(':');
                        object value = _keys[i];
                        param.Value = (null == value) ? DBNull.Value : value;
                        cmd.Parameters.Add(param);
                    }
                }
                // The command keeps its default Text type, so the rewritten query runs as plain
                // SQL; the using block disposes the connection that GetConnection opened.
                DbDataReader reader = cmd.ExecuteReader();
                DataTable dt = new DataTable();
                dt.Load(reader);
                reader.Close();
                return dt;
            }
        }
    }
}
