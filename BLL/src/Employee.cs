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
            IList<EmployeeInfo> emps = Query<EmployeeInfo, int>.TheInstance.Select("SelectOne", new int[]{key});

            return emps;

		}

		public IList<EmployeeInfo> Select(params string[] key)
		{
            IList<EmployeeInfo> emps;

            // With no keys, an empty array is passed to the same "SelectOne" command.
            emps = Query<EmployeeInfo, string>.TheInstance.Select("SelectOne", key);

            return emps;
        }

        public IList<EmployeeInfo> Select()
        {
            IList<EmployeeInfo> emps;

            // Passes an empty key array because "SelectAll" takes no parameters.
            emps = Query<EmployeeInfo, int>.TheInstance.Select("SelectAll", new int[] { });

            return emps;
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
