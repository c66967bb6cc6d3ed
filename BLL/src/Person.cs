/*
 * Provides a PersonInfo store whose batch insert simply defers to the ObjectStore base, plus one
 * shared instance.
 */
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
            return base.Insert(persons);
        }

        /// <summary>
        /// Created once at class initialization, though the public constructor still permits
        /// separate instances.
        /// </summary>
        public static Person TheInstance = new Person();
    }
}
