/*
 * Adds employee reads to the generic write operations it inherits: each Select overload asks the
 * Query singleton to run a named command ("SelectOne" or "SelectAll") with an array of keys, while
 * Insert, Update and Delete just pass through to ObjectStore, which runs them in a transaction.
 */
namespace BLL
{
    using System.Collections.Generic;
    using DAL;
    using Model;

    /// <summary>
    /// Class containing the methods to do CRUD on the employee data.
    /// </summary>
	public class Employee : ObjectStore<EmployeeInfo>
	{
        public Employee()
        {
        }

		public IList<EmployeeInfo> Select(int key)
		{
            // The single int key is wrapped in a one-element array so it uses the same
            // array-taking Select that the string overload uses.
            return Query<EmployeeInfo, int>.TheInstance.Select("SelectOne", new int[]{key});
		}

		public IList<EmployeeInfo> Select(params string[] key)
		{
            return Query<EmployeeInfo, string>.TheInstance.Select("SelectOne", key);
        }

        public IList<EmployeeInfo> Select()
        {
            // The empty array sends no keys; int here only fills the key type argument of Query.
            return Query<EmployeeInfo, int>.TheInstance.Select("SelectAll", new int[] { });
        }

        public override int Insert(IList<EmployeeInfo> emps)
        {
            return base.Insert(emps);
        }

        public override int Insert(EmployeeInfo emp)
        {
            return base.Insert(emp);
        }

        public override int Update(EmployeeInfo emp)
        {
            return base.Update(emp);
        }

        public override int Delete(EmployeeInfo emp)
        {
            return base.Delete(emp);
        }

        public static Employee TheInstance = new Employee();
	}
}
