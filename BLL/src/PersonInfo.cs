namespace Model
{
    /// <summary>
    /// One person row; the data layer reads its members by the names in the mapping file.
    /// </summary>
    public class PersonInfo
    {
        private string __firstName = string.Empty;
        private string __lastName = string.Empty;

        public PersonInfo(string firstName, string lastName)
        {
            this.__firstName = firstName;
            this.__lastName = lastName;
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
