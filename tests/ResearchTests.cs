/*
 * Tests the Research ObjectStore, whose static calls take the connection name myDB each time,
 * alongside the DAL stores. It then tests the example web site served through a FastCGI host.
 * These tests share the Database collection's server and data with BllTests, so each writes only
 * its own ids, 70 and 90, and removes them again.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Model;
using Research;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The earlier object store with the connection myDB, and the Store classes that its build
    /// provider generates in the ASP.NET host.
    /// </summary>
    [Collection("Database")]
    public class ResearchTests
    {
        [Fact]
        public void SelectByKey()
        {
            Assert.Equal("Carl", ObjectStore<EmployeeInfo>.Select("myDB", 2).FirstName);
        }

        [Fact]
        public void InsertUpdateDelete()
        {
            // The text that Insert returns must parse as a TimeSpan; otherwise TimeSpan.Parse
            // throws and the test fails.
            TimeSpan.Parse(ObjectStore<EmployeeInfo>.Insert("myDB", new EmployeeInfo(70, "Alf", "Bo")));
            ObjectStore<EmployeeInfo>.Update("myDB", new List<EmployeeInfo> { new EmployeeInfo(70, "Alf", "Berg") });
            Assert.Equal("Berg", ObjectStore<EmployeeInfo>.Select("myDB", 70).LastName);

            ObjectStore<EmployeeInfo>.Delete("myDB", new EmployeeInfo(70, null, null));
            // An empty result from FetchData confirms the delete.
            Assert.Equal(0, ObjectStore<EmployeeInfo>.FetchData("myDB", "SELECT Id FROM Employee WHERE Id = 70").Rows.Count);
        }

        [Fact]
        public void EachCallGetsItsOwnCopyOfTheCachedCommand()
        {
            DbCommand first = DbCommandStore.TheInstance.GetCommand("myDB", "UpdateEmployee");
            // Two calls for the same command must give different objects.
            Assert.NotSame(first, DbCommandStore.TheInstance.GetCommand("myDB", "UpdateEmployee"));
        }

        [Fact]
        public void BothStoresFindTheMappingOfATypeWithItsOwnText()
        {
            // NamedEmployee's ToString gives a person's name, not its type name, yet both the
            // Research and DAL stores must find its mapping.
            Assert.Equal("Eva", ObjectStore<NamedEmployee>.Select("myDB", 3).FirstName);

            Assert.Equal("Carl", DAL.Query<NamedEmployee, int>.TheInstance.Select("Select", 2).Single().FirstName);
            // Row 90 is written through BLL so that the DAL delete below has exactly one row to
            // report.
            BLL.Employee.TheInstance.Insert(new EmployeeInfo(90, "Ulf", "Ek"));
            using (DbConnection conn = DAL.DbConnectionStore.TheInstance.GetConnection())
                Assert.Equal(1, DAL.ObjectStore<NamedEmployee>.TheInstance.ExecuteNonQuery(conn, null, new List<NamedEmployee> { new NamedEmployee { Id = 90 } }, "Delete"));
        }

        [Fact]
        public void FetchData()
        {
            DataTable dt = ObjectStore<EmployeeInfo>.FetchData("myDB", "SELECT Id, LastName FROM Employee WHERE Id <= 3 ORDER BY Id");
            Assert.Equal(3, dt.Rows.Count);
            // Assert.Equal compares the boxed cell with 1 by value, so Id must come back as an
            // int, not a long.
            Assert.Equal(1, dt.Rows[0]["Id"]);
            Assert.Equal("Fors", dt.Rows[2]["LastName"]);
        }

        [Fact]
        public void GeneratedStoreShowsTheEmployeeOnThePage()
        {
            // The example site is expected four folders up from the test output folder.
            string site = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "example"));
            ProcessStartInfo host = new ProcessStartInfo("fastcgi-mono-server4", "/applications=/:" + site + " /socket=tcp:127.0.0.1:9100");
            host.UseShellExecute = false;
            host.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process server = Process.Start(host))
            {
                try
                {
                    ProcessStartInfo request = new ProcessStartInfo("cgi-fcgi", "-bind -connect 127.0.0.1:9100");
                    request.UseShellExecute = false;
                    request.RedirectStandardOutput = true;
                    request.EnvironmentVariables["REQUEST_METHOD"] = "GET";
                    request.EnvironmentVariables["SCRIPT_NAME"] = "/Default.aspx";
                    request.EnvironmentVariables["SCRIPT_FILENAME"] = Path.Combine(site, "Default.aspx");
                    request.EnvironmentVariables["QUERY_STRING"] = "id=3";
                    request.EnvironmentVariables["SERVER_NAME"] = "127.0.0.1";
                    request.EnvironmentVariables["SERVER_PORT"] = "80";
                    request.EnvironmentVariables["SERVER_PROTOCOL"] = "HTTP/1.1";
                    string page = "";
                    // The host takes a few seconds to start and to compile App_Code.
                    for (int i = 0; i < 60 && !page.Contains("200 OK"); i++)
                    {
                        // The loop makes at most 60 tries, one second apart. If "200 OK" never
                        // appears, the assert below fails on the last page read.
                        Thread.Sleep(1000);
                        using (Process cgi = Process.Start(request))
                        {
                            page = cgi.StandardOutput.ReadToEnd();
                            cgi.WaitForExit();
                        }
                    }
                    Assert.Contains("<p id=\"selected\">3: Eva Fors</p>", page);
                }
                finally
                {
                    // The host is killed even when the assert fails, so it never outlives the test
                    // on port 9100.
                    server.Kill();
                }
            }
        }
    }

    /// <summary>
    /// A mapped type whose ToString() is not its type name; NamedEmployee.xml maps it for both
    /// stores.
    /// </summary>
    public class NamedEmployee : EmployeeInfo
    {
        public override string ToString()
        {
            // For seed row 3 this gives "Eva Fors", never "NamedEmployee".
            return FirstName + " " + LastName;
        }
    }
}
