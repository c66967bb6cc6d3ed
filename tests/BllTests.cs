/*
 * Drives the Employee and Person business objects and the DAL connection and command stores
 * against the server that DatabaseFixture starts, checking returned row counts and rows read back.
 * Tests in the Database collection share that server's data and run one at a time, and most rows
 * they write stay behind, so each test keeps to its own ids and only reads seed rows 1 to 3.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using BLL;
using DAL;
using Model;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The business layer through BLL and DAL, against the SQL Server stand-in.
    /// Each test works on ids of its own; 1 to 3 are the schema's seed rows.
    /// </summary>
    [Collection("Database")]
    public class BllTests
    {
        [Fact]
        public void SelectByKey()
        {
            Assert.Equal("Anna", Employee.TheInstance.Select(1).Single().FirstName);
            // A key passed as the string "2" must find seed row 2.
            Assert.Equal("Dahl", Employee.TheInstance.Select("2").Single().LastName);
        }

        [Fact]
        public void SelectAll()
        {
            IList<EmployeeInfo> emps = Employee.TheInstance.Select();
            Assert.Contains(emps, e => e.Id == 3 && e.FirstName == "Eva" && e.LastName == "Fors");
        }

        [Fact]
        public void InsertOne()
        {
            // Insert returns the affected-row count, 1 for a single employee.
            Assert.Equal(1, Employee.TheInstance.Insert(new EmployeeInfo(30, "Ida", "Holm")));
            Assert.Equal("Holm", Employee.TheInstance.Select(30).Single().LastName);
        }

        [Fact]
        public void InsertBatchSavesTheCallersEmployeesOnly()
        {
            List<EmployeeInfo> emps = new List<EmployeeInfo> { new EmployeeInfo(31, "Jon", "Ek"), new EmployeeInfo(32, "Kim", "Lund") };
            Assert.Equal(2, Employee.TheInstance.Insert(emps));
            // The caller's list must still hold exactly its two employees after the batch, and no
            // row with id 4 may have been written.
            Assert.Equal(2, emps.Count);
            Assert.Empty(Employee.TheInstance.Select(4));
            // A later batch of one reports 1, counting only its own rows.
            Assert.Equal(1, Employee.TheInstance.Insert(new List<EmployeeInfo> { new EmployeeInfo(33, "Lea", "Ro") }));
        }

        [Fact]
        public void UpdateOneAndBatch()
        {
            Employee.TheInstance.Insert(new EmployeeInfo(40, "a", "b"));
            Employee.TheInstance.Insert(new EmployeeInfo(41, "c", "d"));

            Assert.Equal(1, Employee.TheInstance.Update(new EmployeeInfo(40, "Moa", "Nord")));
            // A batch update reports the sum of rows changed, here 1 + 1 = 2; its update of 40
            // overwrites the single update above.
            Assert.Equal(2, Employee.TheInstance.Update(new List<EmployeeInfo> { new EmployeeInfo(40, "Olle", "Palm"), new EmployeeInfo(41, "Rut", "Sand") }));

            Assert.Equal("Palm", Employee.TheInstance.Select(40).Single().LastName);
            Assert.Equal("Rut", Employee.TheInstance.Select(41).Single().FirstName);
        }

        [Fact]
        public void DeleteOneAndBatch()
        {
            EmployeeInfo a = new EmployeeInfo(50, "a", "b"), b = new EmployeeInfo(51, "c", "d"), c = new EmployeeInfo(52, "e", "f");
            Employee.TheInstance.Insert(a);
            Employee.TheInstance.Insert(b);
            Employee.TheInstance.Insert(c);

            Assert.Equal(1, Employee.TheInstance.Delete(a));
            Assert.Equal(2, Employee.TheInstance.Delete(new List<EmployeeInfo> { b, c }));

            Assert.DoesNotContain(Employee.TheInstance.Select(), e => e.Id >= 50 && e.Id <= 52);
        }

        [Fact]
        public void InsertPeopleSavesTheCallersPeopleOnly()
        {
            List<PersonInfo> people = new List<PersonInfo> { new PersonInfo("Tor", "Uhr") };
            Assert.Equal(1, Person.TheInstance.Insert(people));
            Assert.Single(people);
            // Counts the whole Person table, so this holds only while no other test in the
            // collection adds a person.
            Assert.Equal(1, Count("SELECT COUNT(*) FROM Person"));
        }

        [Fact]
        public void BatchThatBreaksSavesNoneAndRethrows()
        {
            // 1 is a seed row, so the second record breaks the primary key after 60 is written.
            List<EmployeeInfo> emps = new List<EmployeeInfo> { new EmployeeInfo(60, "Vera", "Wik"), new EmployeeInfo(1, "x", "y") };
            Assert.Throws<SqlException>(() => Employee.TheInstance.Insert(emps));
            // No row 60 shows that the first insert was undone together with the failing one; row
            // 1 keeps its seed name.
            Assert.Empty(Employee.TheInstance.Select(60));
            Assert.Equal("Anna", Employee.TheInstance.Select(1).Single().FirstName);
        }

        [Fact]
        public void KeysThatDoNotFitThePlaceholdersThrow()
        {
            // Assert.Throws needs the exact type Exception, not a subclass, and the message must
            // name SelectOne.
            Exception e = Assert.Throws<Exception>(() => Employee.TheInstance.Select("1", "2"));
            Assert.Contains("SelectOne", e.Message);
        }

        [Fact]
        public void ConcurrentSelectsGetTheirOwnRows()
        {
            string[] names = { "Anna", "Carl", "Eva" };
            // The 90 parallel selects cycle through ids 1 to 3; for example, i = 4 asks for id 2
            // and expects names[1], Carl.
            Parallel.For(0, 90, i => Assert.Equal(names[i % 3], Employee.TheInstance.Select(1 + i % 3).Single().FirstName));
        }

        [Fact]
        public void CachedCommandIsBoundToEachCallersConnectionAndTransaction()
        {
            using (DbConnection first = DbConnectionStore.TheInstance.GetConnection())
            using (DbConnection second = DbConnectionStore.TheInstance.GetConnection())
            using (DbTransaction trans = second.BeginTransaction())
            {
                DbCommandStore.TheInstance.PrepareCommand(first, null, " DeleteEmployee ");
                // The same command name is prepared first for one connection without a
                // transaction, then for another with one. The second result must carry the second
                // caller's connection and transaction.
                DbCommand cmd = DbCommandStore.TheInstance.PrepareCommand(second, trans, " DeleteEmployee ");
                Assert.Same(second, cmd.Connection);
                Assert.Same(trans, cmd.Transaction);
            }
        }

        private static int Count(string sql)
        {
            using (DbConnection conn = DbConnectionStore.TheInstance.GetConnection())
            using (DbCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = sql;
                // The cast assumes COUNT(*) comes back as an int. The server sends an int for a
                // whole-number column whose values fit in 32 bits.
                return (int)cmd.ExecuteScalar();
            }
        }
    }
}
