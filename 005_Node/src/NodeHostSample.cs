/*
 * Hosts a graph-style object store as a web service: one DDMS instance wraps a single QueryManager
 * and serves calls to add, read, update and delete objects and the links between them. Links are
 * stored as ordinary Link objects in that same store and are found again through its Type field,
 * so link queries go through the same select calls as any object. Each service method catches
 * store exceptions and turns them into null, false or an empty list. Main opens the host, waits
 * for a key, closes the host and only then disposes the store.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using BerserkDB;
using DDMS;

namespace Node
{
    /// <summary>
    /// Single instance mode is what lets Main hand a ready-made DDMS object to ServiceHost, and it
    /// means every client call shares the one DB below.
    /// </summary>
    [ServiceBehavior (InstanceContextMode=InstanceContextMode.Single)]
    public class DDMS : IDDMS
    {
        /// <summary>
        /// Owned by this instance from the constructor until Dispose or the finalizer releases it.
        /// </summary>
        QueryManager DB;
        public DDMS ()
        {
            // The file arguments are relative paths into an Output folder, so they resolve against
            // the process's working directory.
            DB = new QueryManager(1,"Output\\md.zip",true,0.4,"Output\\index.zip",50,"Output\\imd.zip",0d,true);
        }
        ~DDMS ()
        {
            // The null check covers an object whose constructor threw before DB was assigned,
            // since its finalizer still runs.
            DB?.Dispose ();
        }
        // Main calls this once the service host is closed, so the store is saved then and not left
        // to the finalizer.
        public void Dispose ()
        {
            DB.Dispose ();
            // Without this the finalizer would dispose DB a second time after Dispose already did.
            GC.SuppressFinalize (this);
        }
        /// <summary>
        /// A lookup that throws is logged and returned as null; SelectSourceObjectByLinkType relies
        /// on that null to skip a source.
        /// </summary>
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
        /// <summary>
        /// Any store exception yields an empty list, with nothing logged.
        /// </summary>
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
        /// <summary>
        /// The read-back lists every stored object whose type name matches data's runtime type, so
        /// the log grows with the store; its failure is logged but still returns the new ID.
        /// </summary>
        public long? AddObject (Object data)
        {
            try {
                Console.WriteLine ("AddObject: {0}", data);
                var newid = DB.AddObject (data);
                Console.WriteLine ("ID = {0}", newid);
                try {
                    var lo = DB.SelectJSON (data.GetType ().ToString ());
                    foreach (var o in lo)
                        Console.WriteLine ("Object: {0}", o.Data);
                } catch {
                    Console.WriteLine ("Failed: reading back {0}", newid);
                }
                return newid;
            } catch {
                // Reached when the add itself or the log line before it throws.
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
        /// <summary>
        /// Nothing stops the same link being added twice; DeleteLink then removes every copy.
        /// </summary>
        public bool AddLink (long from, long to, long type)
        {
            try {
                // The result is unused; if this lookup throws, the catch returns false before any
                // link is stored.
                DB.Select (from);
                DB.AddObject (new Link { From = from, To = to, Type = type });
                return true;
            } catch {
                Console.WriteLine ("Failed: AddLink {0}", from);
                return false;
            }
        }
        /// <summary>
        /// Returns true if at least one matching link was deleted, even if a later step throws, and
        /// deletes made before a throw stay deleted.
        /// </summary>
        public bool DeleteLink (long from, long to, long type)
        {
            bool ret = false;
            try {
                // The field index narrows the scan to links of this Type; From and To are then
                // checked one by one.
                foreach (var o in DB.Select (typeof (Link).ToString (), "Type", type)) {
                    var l = (Link)o.Data;
                    if (l.From == from && l.To == to && l.Type == type) {
                        DB.DeleteObject (o.ID);
                        ret = true;
                    }
                }
            } catch {
                Console.WriteLine ("Failed: DeleteLink {0}", from);
            }
            return ret;
        }
        /// <summary>
        /// Sources appear once per link, so links 1→2 and 1→3 of type 5 plus 4→2 of type 5 give
        /// object 1 twice and object 4 once.
        /// </summary>
        public List<JSONObject> SelectSourceObjectByLinkType (long type)
        {
            var ret = new List<JSONObject> ();
            try {
                foreach (var o in DB.Select (typeof (Link).ToString (), "Type", type)) {
                    var l = (Link)o.Data;
                    // Select swallows its own errors, so a missing source drops only that entry,
                    // while a throw from the outer query or cast ends the loop with what was
                    // gathered.
                    var source = l.Type == type ? Select (l.From) : null;
                    if (source != null)
                        ret.Add (source.Value);
                }
            } catch {
            }
            return ret;
        }

        // Each Begin runs the synchronous method above and returns its answer already completed.
        public IAsyncResult BeginSelect (long ID, AsyncCallback cb, Object state) { return new CompletedAsyncResult<JSONObject?> (Select (ID), cb, state); }
        public JSONObject? EndSelect (IAsyncResult ar) { return CompletedAsyncResult<JSONObject?>.End (ar); }
        public IAsyncResult BeginSelectByType (string type, AsyncCallback cb, Object state) { return new CompletedAsyncResult<List<JSONObject>> (SelectByType (type), cb, state); }
        public List<JSONObject> EndSelectByType (IAsyncResult ar) { return CompletedAsyncResult<List<JSONObject>>.End (ar); }
        public IAsyncResult BeginSelectByValue (string type, string field, object value, AsyncCallback cb, Object state) { return new CompletedAsyncResult<List<JSONObject>> (SelectByValue (type, field, value), cb, state); }
        public List<JSONObject> EndSelectByValue (IAsyncResult ar) { return CompletedAsyncResult<List<JSONObject>>.End (ar); }
        public IAsyncResult BeginAddObject (object data, AsyncCallback cb, Object state) { return new CompletedAsyncResult<long?> (AddObject (data), cb, state); }
        public long? EndAddObject (IAsyncResult ar) { return CompletedAsyncResult<long?>.End (ar); }
        public IAsyncResult BeginDeleteObject (long ID, AsyncCallback cb, Object state) { return new CompletedAsyncResult<bool> (DeleteObject (ID), cb, state); }
        public bool EndDeleteObject (IAsyncResult ar) { return CompletedAsyncResult<bool>.End (ar); }
        public IAsyncResult BeginSet (long ID, object data, AsyncCallback cb, Object state) { return new CompletedAsyncResult<bool> (Set (ID, data), cb, state); }
        public bool EndSet (IAsyncResult ar) { return CompletedAsyncResult<bool>.End (ar); }
        public IAsyncResult BeginAddLink (long from, long to, long type, AsyncCallback cb, Object state) { return new CompletedAsyncResult<bool> (AddLink (from, to, type), cb, state); }
        public bool EndAddLink (IAsyncResult ar) { return CompletedAsyncResult<bool>.End (ar); }
        public IAsyncResult BeginDeleteLink (long from, long to, long type, AsyncCallback cb, Object state) { return new CompletedAsyncResult<bool> (DeleteLink (from, to, type), cb, state); }
        public bool EndDeleteLink (IAsyncResult ar) { return CompletedAsyncResult<bool>.End (ar); }
        public IAsyncResult BeginSelectSourceObjectByLinkType (long type, AsyncCallback cb, Object state) { return new CompletedAsyncResult<List<JSONObject>> (SelectSourceObjectByLinkType (type), cb, state); }
        public List<JSONObject> EndSelectSourceObjectByLinkType (IAsyncResult ar) { return CompletedAsyncResult<List<JSONObject>>.End (ar); }
    }
    /// <summary>
    /// A link between two objects, kept in the node's own store; the field index finds links by
    /// Type.
    /// </summary>
    public class Link
    {
        /// <summary>
        /// From and To are store IDs of the linked objects; Type is a caller-chosen number that the
        /// link queries match on.
        /// </summary>
        public long From;
        public long To;
        public long Type;
    }
}
namespace NodeHostSample
{
     public class Program
    {
        static void Main()
        {
            ServiceHost serviceHost = null;
            try {
                Node.DDMS node = new Node.DDMS ();
                // Passing the instance rather than the type makes the host use this one object for
                // every request.
                serviceHost = new ServiceHost(node);
                serviceHost.AddServiceEndpoint (typeof(DDMS.IDDMS),
                    new BasicHttpBinding(),
                    "http://localhost:54321/DDMS");
                serviceHost.Open ();
                Console.WriteLine("Server's up");

                // Blocks the main thread so the service stays open until a key is pressed.
                Console.ReadKey ();

                serviceHost.Close ();
                // The host is closed first so no request can reach the store after it is disposed.
                node.Dispose ();
            } catch (Exception e) {
                Console.WriteLine ("Error! {0}", e.Message);
                // The host may still be null if the store or host constructor threw; on this path
                // the node is left to its finalizer.
                serviceHost?.Abort ();
            }
        }
    }
}
