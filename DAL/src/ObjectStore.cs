/*
 * Writes a list of objects by running one mapped stored procedure per object. ExecuteNonQuery
 * picks the mapping from the first object's runtime type and gets a prepared command from
 * DbCommandStore for the named command. For each object, it copies member values into the
 * command's parameters by reflection, executes the command, and sums the affected rows.
 * _getParamValues performs the reverse copy, from parameter values back into an object's members.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Data;
using System.Data.Common;
using System.Reflection;

namespace DAL
{
    public class ObjectStore<T>
    {
        private ObjectStore() { }

        public static ObjectStore<T> TheInstance = new ObjectStore<T>();

        /// <summary>
        /// 以事务方式:在conn上对objs执行cmdName中指定的操作.
        /// </summary>
        /// <param name="conn"></param>
        /// <param name="trans"></param>
        /// <param name="objs"></param>
        /// <param name="cmdName"></param>
        /// <returns></returns>
        public int ExecuteNonQuery(DbConnection conn, IDbTransaction trans, IList<T> objs, string cmdName)
        {
            int recordsAffected = 0;
            // objs must be non-empty; the first item's type chooses the mapping for the whole list.
            MappingInfo mappingInfo = MappingStore.TheInstance.GetMappingInfo(objs[0].GetType().ToString());
            // Throws KeyNotFoundException if the mapping has no command with this name.
            CommandInfo cmdInfo = mappingInfo.Commands[cmdName];

            //因为是nonquery,只做一次就可以了,所以把组织Command的事交给DbCommandStore处理.
            DbCommand cmd = DbCommandStore.TheInstance.PrepareCommand(conn, trans, cmdInfo.CommandText);

            // PrepareCommand hands back the command bound to conn and trans, so neither check below
            // changes it.
            if (cmd.Connection.State == ConnectionState.Closed) cmd.Connection = conn;
            if (null == cmd.Transaction && null != trans) cmd.Transaction = (DbTransaction)trans;

            // This call's command is executed once per object with its parameter values overwritten
            // each time.
            foreach (T obj in objs)
            {
                //根据Command中的参数,把obj中的属性值根据ParamMapping赋到相应的DbParameter中
                _setParamValues(obj, cmd, cmdInfo);

                //执行cmd
                recordsAffected += cmd.ExecuteNonQuery();
            }

            // Each call adds whatever the provider reports; when a procedure reports no row count,
            // the provider returns -1, which lowers the total.
            return recordsAffected;
        }

        /// <summary>
        /// 给SqlCommand设置参数相应的值(根据cmdInfo把与Command相应的Obj的属性值设到SqlCommand中)
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="cmd"></param>
        /// <returns></returns>
        private void _setParamValues(T obj, DbCommand cmd, CommandInfo cmdInfo)
        {
            // Derived parameters include ones such as the return value that have no mapping; those
            // are skipped and keep the value they already had.
            foreach (DbParameter param in cmd.Parameters)
            {
                //遍历当前cmd中的所有Param列表,如果列表中有Parameter不必返回的.把Mapping中的相应参数值设到各个参数中.
                if (!cmdInfo.ParamMappings.ContainsKey(param.ParameterName)) continue;

                string name = cmdInfo.ParamMappings[param.ParameterName];
                object value = DBNull.Value;
                #region 获取反射值

                Type type = typeof(T);
                // Members are looked up on T, not on obj's runtime type: a non-public instance
                // field or a public property with the mapped name. If both exist, both are read,
                // and the property's value wins because it is assigned last.
                FieldInfo field = type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);
                PropertyInfo prop = type.GetProperty(name);
                if (null == field && null == prop) throw new Exception("Invalid mapping");
                if (null != field) value = field.GetValue(obj);
                if (null != prop) value = prop.GetValue(obj, null);
                // Null member values are sent as DBNull so that the provider passes SQL NULL.
                if (value == null) value = DBNull.Value;
                #endregion

                //赋值
                param.Value = value;
            }
        }

        /// <summary>
        /// 给obj相应属性赋值
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="cmdInfo"></param>
        /// <returns></returns>
        private void _getParamValues(T obj, DbCommand cmd, CommandInfo cmdInfo)
        {
            foreach (DbParameter param in cmd.Parameters)
            {
                //遍历当前cmd中的所有Param列表,如果列表中有Parameter不必返回的.把Mapping中的相应参数值设到各个参数中.
                if (!cmdInfo.ParamMappings.ContainsKey(param.ParameterName)) continue;

                string name = cmdInfo.ParamMappings[param.ParameterName];
                object value = null;

                #region 获取反射值,并执行相应赋值.
                Type type = typeof(T);
                FieldInfo field = type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);
                PropertyInfo prop = type.GetProperty(name);
                if (null == field && null == prop) throw new Exception("Invalid mapping");
                // DBNull from the database becomes null before assignment, and when both a field
                // and a property match, both are set.
                if (param.Value != DBNull.Value) value = param.Value;
                if (null != field) field.SetValue(obj, value);
                if (null != prop) prop.SetValue(obj, value, null);
                #endregion
            }
        }
    }
}
