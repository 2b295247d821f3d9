/*
 * Pairs an ObjectManager that holds the data with an optional IndexingManager. Lookups by ID go
 * straight to the object store. Lookups by type or field value first get IDs from the index and
 * then load each object, returning either its live Data or its JSON. Writes keep both stores in
 * step: AddObject stores and then indexes, DeleteObject unindexes and then deletes, and Set does
 * both around replacing Data.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using System.IO.Packaging;

namespace BerserkDB
{
    public class QueryManager
    {
        ObjectManager OM;
        IndexingManager IM;
        bool IndexEnabled = false;

        /// <summary>
        /// Each store gets its own quote, path and eviction fraction; the index parameters are used
        /// only when isIndexEnabled is true.
        /// </summary>
        public QueryManager(int Oquote, string Opath, bool newdb, double OPquote, string Ipath, int iquote, string IMDpath, double IMDPquote, bool isIndexEnabled)
        {
            IndexEnabled = isIndexEnabled;
            OM = new ObjectManager(Oquote, Opath, newdb, OPquote);
            if (isIndexEnabled)
                IM = new IndexingManager(Ipath, iquote, IMDpath, newdb, IMDPquote);
        }

        public void Dispose(){

            // The object store is saved first, then the index.
            OM.Dispose();
            if (IndexEnabled)
                IM.Dispose();
        }
        public void FreeSomeMemory()
        {
OM.FreeSomeMemory();
if (IndexEnabled)
                IM.FreeSomeMemory();

        }
        public ExternalObject Select(long ID)
        {
           // An unknown ID throws, because GetObject indexes MetaData1 directly.
           return new ExternalObject(OM.GetObject(ID));
        }
        public List<ExternalObject> Select(string type)
        {
            List<ExternalObject> LEO = new List<ExternalObject>();
            List<long> LID = IM.GetIDbyType(type);
            // GetIDbyType returns null for an unknown type, which gives the empty list.
            if (LID == null)
                return LEO;
            foreach (long ID in LID)
                LEO.Add(new ExternalObject(OM.GetObject(ID)));
            return LEO;

        }
        public List<ExternalObject> Select(string type, string field, object value)
        {

            List<ExternalObject> LEO = new List<ExternalObject>();
            List<long> LID = IM.GetIDbyField(type, field, value);
            // GetIDbyField returns null when nothing matches, which gives the empty list.
            if (LID == null)
                return LEO;
            foreach (long ID in LID)
                LEO.Add(new ExternalObject(OM.GetObject(ID)));
            return LEO;

        }
        public JSONObject SelectJSON(long ID)
        {

            return new JSONObject( OM.GetObject(ID));
        }
        public List<JSONObject> SelectJSON(string type)
        {
            List<JSONObject> LEO = new List<JSONObject>();
            // As with Select by type, an unknown type yields an empty list.
            List<long> LID = IM.GetIDbyType(type);
            if (LID == null)
                return LEO;
            foreach (long ID in LID)
                LEO.Add(new JSONObject(OM.GetObject(ID)));
            return LEO;

        }
        public List<JSONObject> SelectJSON(string type, string field, object value)
        {
            List<JSONObject> LEO = new List<JSONObject>();
            // As with Select by field, a missing match yields an empty list.
            List<long> LID = IM.GetIDbyField(type, field, value);
            if (LID == null)
                return LEO;
            foreach (long ID in LID)
                LEO.Add(new JSONObject(OM.GetObject(ID)));
            return LEO;

        }
        /// <summary>
        /// The new ID comes from the clock and hash codes; if it collides with a stored ID it
        /// counts up until free, and the object is stored before it is indexed.
        /// </summary>
        public long AddObject(object data)
        {
            InternalObject o = new InternalObject(data);
            while (OM.MetaData1.ContainsKey(o.ID))      
            o.ID += 1;
            OM.AddObject(o);

            if (IndexEnabled)
                IM.AddObject(o);
            return o.ID;

        }

        public void DeleteObject(long ID)
        {
        // The object is loaded first because removing it from the index needs its current field
        // values to find their hash buckets.
        InternalObject o=    OM.GetObject(ID);
            if(IndexEnabled)
            IM.DeleteObject(o);
            OM.DeleteObject(ID);

        }
        /// <summary>
        /// The ID stays the same. The old field values are unindexed and the object is taken out of
        /// its page or buffer, then the same InternalObject gets the new Data and is added back as
        /// a new object.
        /// </summary>
        public void Set(long ID, object data)
        {

            InternalObject o = OM.GetObject(ID);
            if (IndexEnabled)
            {
                
                IM.DeleteObject(o);
            }
            OM.DeleteObject(ID);
            // The setter marks the object changed and counts an access.
            o.Data = data;
            // The type name and assembly path are set as the constructor sets them, so the index and
            // the page loader agree on the new type.
            o.dataType = data.GetType().FullName;
            o.assembly = data.GetType().Assembly.Location;
            // Re-adding puts the object in WriteBuffer with pkey 0 and back into Prob, so it is
            // written to a new page at the next commit.
            OM.AddObject(o);
            if (IndexEnabled)
            {
                
                IM.AddObject(o);
            }



        }

    }
}
