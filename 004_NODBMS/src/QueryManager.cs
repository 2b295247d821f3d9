/*
 * Keeps the object store and the optional index in step. Writes go to both. Reads by ID go
 * straight to the object store, while reads by type or field get IDs from the index and then fetch
 * each object. Each Select has a SelectJSON twin that returns Data as a JSON string instead of the
 * stored object.
 */
using System;
using System.Collections.Generic;

namespace NODBMS
{
    public class QueryManager
    {
        ObjectManager OM;
        IndexingManager IM;
        bool IndexEnabled=false;
        /// <summary>
        /// Oquote, Opath and OPquote configure the object store; Ipath, iquote, IMDpath and
        /// IMDPquote configure the index and its bucket store. newdb applies to both.
        /// </summary>
        public QueryManager(int Oquote,string Opath,bool newdb,double OPquote,string Ipath,int iquote, string IMDpath, double IMDPquote,bool isIndexEnabled) 
        {
            IndexEnabled = isIndexEnabled;
            OM = new ObjectManager(Oquote,Opath,newdb,OPquote);
            if(isIndexEnabled)
            IM = new IndexingManager(Ipath, iquote,IMDpath, newdb, IMDPquote);
        }
        /// <summary>
        /// Each store commits its buffer and saves its metadata.
        /// </summary>
        public void Dispose()
        {
            OM.Dispose();
            if(IndexEnabled)
            IM.Dispose();
        }
        public void FreeSomeMemory()
        {
            OM.FreeSomeMemory();
            if(IndexEnabled)
            IM.FreeSomeMemory();
        }
        public ExternalObject Select(Int64 ID)
        {
            return new ExternalObject(OM.GetObject(ID));

        }
        /// <summary>
        /// Needs indexing enabled, since IM is only created then; an unknown type yields an empty
        /// list.
        /// </summary>
        public List<ExternalObject> Select(string type)
        {
            List<ExternalObject> data = new List<ExternalObject>();
            List<Int64> ListofIDs = IM.GetIDbyType(type );
            if (ListofIDs == null)
                return data;
            foreach (Int64 i in ListofIDs)
            {
                // Each GetObject may load a whole page, so objects that share a page with these
                // are loaded too.
                data.Add(new ExternalObject(OM.GetObject(i)));
            }

            return data;
        }
        public List<ExternalObject> Select(string type, string field, object value)
        {
            List<ExternalObject> data = new List<ExternalObject>();
            // Matches are by value hash, so the list can include objects whose field holds a
            // different value with the same hash.
            List<Int64> ListofIDs = IM.GetIDbyField(type, field,value );
            if (ListofIDs == null)
                return data;
            foreach (Int64 i in ListofIDs)
            {
                data.Add(new ExternalObject(OM.GetObject(i)));
            }

            return data;
        }

        public JSONObject SelectJSON(Int64 ID)
        {
            return new JSONObject(OM.GetObject(ID));

        }
        public List<JSONObject> SelectJSON(string type)
        {
            List<JSONObject> data = new List<JSONObject>();
            List<Int64> ListofIDs = IM.GetIDbyType(type);
            if (ListofIDs == null)
                return data;
            foreach (Int64 i in ListofIDs)
            {
                data.Add(new JSONObject(OM.GetObject(i)));
            }

            return data;
        }
        public List<JSONObject> SelectJSON(string type, string field, object value)
        {
            List<JSONObject> data = new List<JSONObject>();
            List<Int64> ListofIDs = IM.GetIDbyField(type, field, value);
            if (ListofIDs == null)
                return data;
            foreach (Int64 i in ListofIDs)
            {
                data.Add(new JSONObject(OM.GetObject(i)));
            }

            return data;
        }
        public Int64 AddObject(object data)
        {
            InternalObject o = new InternalObject(data);
            // Steps the hash-based ID upward until no stored object uses it.
            while (OM.MetaData1.ContainsKey(o.ID))
            {
                o.ID++;
            }
            OM.AddObject(o);
            if(IndexEnabled)
            IM.AddObject(o);
            return o.ID;
        }
        /// <summary>
        /// The index entry is removed first, while the object's Data still holds the values its
        /// buckets were keyed on.
        /// </summary>
        public void DeleteObject(Int64 ID) 
        {
            InternalObject o = OM.GetObject(ID);
            if (IndexEnabled)
            {
                IM.DeleteObject(o);
            }
            
            OM.DeleteObject(ID);
        }
        /// <summary>
        /// Keeps the ID: the entry is removed from the index and the store using the old data, then
        /// the same object, with new Data and type, is added back.
        /// </summary>
        public void Set(long ID, object data)
        {
            InternalObject o = OM.GetObject(ID);
            if (IndexEnabled)
            {
                IM.DeleteObject(o);
            }
            OM.DeleteObject(ID);
            o.Data = data;
            // FullName, as the constructor sets it, so dataType stays consistent with it.
            o.dataType = data.GetType().FullName;
            // It goes into WriteBuffer as new; the old copy stays in its page file only as dead.
            OM.AddObject(o);
            if (IndexEnabled)
            {
                IM.AddObject(o);
            }
           
            
            
        }

    }
}
