using System;
using System.Collections.Generic;
using System.Linq;
using BerserkDB;

namespace MetaServerExample
{
    /// <summary>
    /// Drives a running node (NodeHostSample, at localhost:54321) through MetaServer and prints
    /// each answer. BasicHttpBinding carries only primitive types as object, so the values are
    /// strings.
    /// </summary>
    class Program
    {
        static void Main()
        {
            MetaServer.MetaServer server = new MetaServer.MetaServer("localhost", 54321);

            long id = server.AddObject("Hello").Value, id2 = server.AddObject("World").Value;
            Console.WriteLine("AddObject: {0}, {1}", id, id2);
            Console.WriteLine("Select {0}: {1}", id, Show(server.Select(id)));
            Console.WriteLine("SelectByType System.String: {0}", Show(server.SelectByType("System.String")));
            // A string's only public field is the static Empty, so this value finds every string.
            Console.WriteLine("SelectByValue Empty = \"\": {0}", Show(server.SelectByValue("System.String", "Empty", "")));
            Console.WriteLine("Set {0}: {1}", id2, server.Set(id2, "People"));
            Console.WriteLine("AddLink {0} -> {1}, type 7: {2}", id, id2, server.AddLink(id, id2, 7));
            Console.WriteLine("SelectSourceObjectByLinkType 7: {0}", Show(server.SelectSourceObjectByLinkType(7)));
            Console.WriteLine("DeleteLink {0} -> {1}, type 7: {2}", id, id2, server.DeleteLink(id, id2, 7));
            Console.WriteLine("DeleteObject {0}: {1}", id, server.DeleteObject(id));
            Console.WriteLine("DeleteObject {0} again: {1}", id, server.DeleteObject(id));
        }

        static string Show(JSONObject? o)
        {
            return o == null ? "none" : o.Value.ID + " " + o.Value.Data;
        }

        static string Show(List<JSONObject> lo)
        {
            return "[" + string.Join(", ", lo.Select(o => Show(o))) + "]";
        }
    }
}
