/*
 * Stores two objects through a QueryManager, reads them back by the ids it returned and prints
 * them. It then disposes that manager, builds a second one on the same three paths with only the
 * third argument changed to false, and reads the same ids again. The ids are the only link between
 * the two managers.
 */
using System;
using BerserkDB;

namespace BerserkDBTest
{
    class MyClass
    {
        public string Name;
        public string Data;

        public MyClass()
        {
        }
    }

    class Program
    {
        static void Main()
        {
            QueryManager query = new QueryManager(1, "Output\\md.zip", true, 0.4, "Output\\index.zip", 50, "Output\\imd.zip", 0, true);

            //object adding
            long id = query.AddObject(new MyClass() { Name = "Hello", Data = "World!" }),
            id2 = query.AddObject(new MyClass() { Name = "Hi", Data = "People!" });

            //object selecting
            MyClass data = query.Select(id).Data as MyClass,
                data2 = query.Select(id2).Data as MyClass;

            Console.WriteLine("First object ID: {0}\nSecond object ID: {1}\n", id, id2);
            Console.WriteLine("First selected object: {0}", data.Name + ", " + data.Data);
            Console.WriteLine("Second selected object: {0}", data2.Name + ", " + data2.Data);

            //disposing
            query.Dispose();

            //opening
            QueryManager query2 = new QueryManager(1, "Output\\md.zip", false, 0.4, "Output\\index.zip", 50, "Output\\imd.zip", 0, true);

            //object selecting
            MyClass reread = query2.Select(id).Data as MyClass,
                reread2 = query2.Select(id2).Data as MyClass;

            Console.WriteLine("First reread object: {0}", reread.Name + ", " + reread.Data);
            Console.WriteLine("Second reread object: {0}", reread2.Name + ", " + reread2.Data);
        }
    }
}
