using System.Collections.Generic;
using Model;
using DAL;

namespace BLL
{
    public class Person:ObjectStore<PersonInfo>
    {
        public Person()
        { }

        public override int Insert(IList<PersonInfo> persons)
        {
            PersonInfo person = new PersonInfo("f34", "l34");
            // Adds a fixed extra person to the caller's list, so the list grows and that record is
            // inserted too.
            persons.Add(person);

            return base.Insert(persons);
        }

        public static Person TheInstance = new Person();
    }
}
