/*
 * Routes every insert, update and delete, for one object or a list, into a single list-based
 * method. That method opens a connection, begins a transaction, and hands the list and the command
 * name ("Insert", "Update" or "Delete") to the DAL store for the same type. It commits on success;
 * any exception rolls back and is rethrown.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using DAL;

namespace BLL
{
    public class ObjectStore<T>
    {
        public virtual int Insert(T obj)
        {
            return ExecuteNonQuery(obj, "Insert");
        }

        public virtual int Insert(IList<T> objs)
        {
            return ExecuteNonQuery(objs, "Insert");
        }

        public virtual int Update(T obj)
        {
            return ExecuteNonQuery(obj, "Update");
        }

        public virtual int Update(IList<T> objs)
        {
            return ExecuteNonQuery(objs, "Update");
        }

        public virtual int Delete(T obj)
        {
            return ExecuteNonQuery(obj, "Delete");
        }

        public virtual int Delete(IList<T> objs)
        {
            return ExecuteNonQuery(objs, "Delete");
        }

        /// <summary>
        /// Wrapping the single object in a one-element list lets single and batch writes share one
        /// transactional path.
        /// </summary>
        private int ExecuteNonQuery(T obj, string cmdName)
        {
            // Create a List of type T containing a single value.
            IList<T> lstObj = new List<T>();
            lstObj.Add(obj);

            // Execute the query.
            int recordsAffected = ExecuteNonQuery(lstObj, cmdName);

            return recordsAffected;
        }

        private int ExecuteNonQuery(IList<T> objs, string cmdName)
        {
            int recordsAffected = 0;

            using (DbConnection conn = DbConnectionStore.TheInstance.GetConnection())
            {
                using (IDbTransaction trax = conn.BeginTransaction())
                {
                    try
                    {
                        // The returned count is whatever the DAL call reports for the whole list;
                        // if the call throws partway through a list, the rollback below undoes the
                        // rows already written in this transaction.
                        recordsAffected = DAL.ObjectStore<T>.TheInstance.ExecuteNonQuery(conn, trax, objs, cmdName);

                        trax.Commit();

                        return recordsAffected;
                    }
                    catch
                    {
                        trax.Rollback();
                        // A bare throw rethrows the original exception with its stack trace after
                        // the rollback.
                        throw;
                    }
                }
            }
        }
    }
}
