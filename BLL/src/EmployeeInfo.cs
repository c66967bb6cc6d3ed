namespace Model
{
    /// <summary>
    /// One employee row; the data layer sets and reads its members by the names in the mapping file.
    /// </summary>
    public class EmployeeInfo
    {
        private int __id;
        private string __firstName = string.Empty;
        private string __lastName = string.Empty;

        public EmployeeInfo()
        {
        }

        public EmployeeInfo(int id, string firstName, string lastName)
        {
            this.__id = id;
            this.__firstName = firstName;
            this.__lastName = lastName;
        }

        public int Id
        {
            get { return this.__id; }
            set { this.__id = value; }
        }

        public string FirstName
        {
            get { return this.__firstName; }
            set { this.__firstName = value; }
        }

        public string LastName
        {
            get { return this.__lastName; }
            set { this.__lastName = value; }
        }
    }
}
