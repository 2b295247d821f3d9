using System;
using System.Collections.Generic;
using System.ServiceModel;
using BerserkDB;
using DDMS;

namespace Node
{
    [ServiceBehavior (InstanceContextMode=InstanceContextMode.Single)]
    public class DDMS : IDDMS
    {
        BerserkDB.QueryManager DB;
        public DDMS ()
        {
            DB = new QueryManager(1,"Output\\md.zip",true,0.4,"Output\\index.zip",50,"Output\\imd.zip",0d,true);
        }
        ~DDMS ()
        {
            DB.Dispose ();
        }
        public JSONObject? Select (long ID)
        {
            JSONObject? ret = null;
            try {
                ret = DB.SelectJSON (ID);
            } catch {
                Console.WriteLine ("Failed: SelectObject {0}", ID);
            }
            return ret;
        }
        public List<JSONObject> SelectByType (string type)
        {
            var ret = new List<JSONObject> ();
            try {
                ret = DB.SelectJSON (type);
            } catch {
            }
            return ret;
        }
        public List<JSONObject> SelectByValue (string type, string field, object value)
        {
            var ret = new List<JSONObject> ();
            try {
                ret = DB.SelectJSON (type, field, value);
            } catch {
            }
            return ret;
        }
        public long? AddObject (Object data)
        {
            try {
                Console.WriteLine ("AddObject: {0}", data);
                var newid = DB.AddObject (data);
                Console.WriteLine (String.Format ("ID = {0}", newid));
                var lo = DB.SelectJSON (data.GetType ().ToString ());
                foreach (var o in lo)
                    Console.WriteLine ("Object: {0}", o.Data);
                return newid;
            } catch {
                return null;
            }
        }
        public bool DeleteObject (long ID)
        {
            try {
                DB.DeleteObject (ID);
                return true;
            } catch {
                return false;
            }
        }
        public bool Set (long ID, object data)
        {
            try {
                DB.Set (ID, data);
                return true;
            } catch {
                return false;
            }
        }
    }
}
namespace NodeHostSample
{
     public class Program
    {
        static void Main()
        {
            try {
                System.ServiceModel.ServiceHost serviceHost = new ServiceHost(typeof(Node.DDMS));
                serviceHost.AddServiceEndpoint (typeof(DDMS.IDDMS),
                    new BasicHttpBinding(),
                    "http://localhost:54321/DDMS");
                serviceHost.Open ();
                Console.WriteLine("Server's up");

                Console.ReadKey ();

                serviceHost.Close ();
            } catch {
                Console.WriteLine ("Error!");
            }
        }
    }
}
