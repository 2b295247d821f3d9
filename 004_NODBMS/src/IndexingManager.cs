/*
 * Keeps secondary indexes over stored objects. One map goes from type name to object IDs. The
 * other goes, for each type and public field, to a bucket table from value hash to IDs. Each
 * bucket table is itself an InternalObject held in a private ObjectManager, so it is paged to disk
 * and reloaded like user data, and ObyFields keeps only its ID. The two maps are written as JSON
 * into a package on Dispose and read back by the constructor when the database is not new.
 * AddObject and DeleteObject both rehash the object's current field values, so Data must hold the
 * indexed values at both calls.
 */
using System.Collections.Generic;
using System;
using System.IO;
using System.Reflection;
namespace NODBMS
{
    /// <summary>
    /// JSON shape of the two maps, used only to save and load them together as one part.
    /// </summary>
    public struct Index
    {
        public Dictionary<string, List<long>> IDbyType;
        public Dictionary<string, Dictionary<string, long>> ObyFields;
        
    }

    public class IndexingManager
    {
        /// <summary>
        /// Type full name to the IDs of every indexed object of that type, in the order they were
        /// added.
        /// </summary>
        Dictionary<string, List<Int64>> IDbyType;
        /// <summary>
        /// Type full name, then field name, to the ID of the SysData object whose Data is a
        /// Dictionary&lt;int, List&lt;long&gt;&gt; from value hash to object IDs.
        /// </summary>
        Dictionary<string, Dictionary<string, Int64>> ObyFields;
        public string IndexPath;
        ObjectManager SysData;
        /// <summary>
        /// With newDB false, both the index package at IndexPath and SysData's metadata file must
        /// already exist; quote and PQuote go unchanged to SysData as its write-buffer size and
        /// eviction fraction.
        /// </summary>
        public IndexingManager(string IndexPath, int quote,string IndexMetaDataPath,bool newDB,double PQuote) 
        {
            SysData = new ObjectManager(quote, IndexMetaDataPath,newDB,PQuote);
            this.IndexPath = IndexPath;
            if (!newDB)
                LoadIndex();
            else
            {
                IDbyType = new Dictionary<string, List<long>>();
                ObyFields = new Dictionary<string, Dictionary<string, long>>();
            }
        }
        /// <summary>
        /// Saves the maps before SysData.Dispose, which commits the changed bucket objects and
        /// writes SysData's own metadata; the index reloads only if both steps run.
        /// </summary>
        public void Dispose()
        {
            SaveIndex();
            SysData.Dispose();
        }
        /// <summary>
        /// Only bucket objects can be unloaded; the two maps themselves stay in memory.
        /// </summary>
        public void FreeSomeMemory()
        {
            SysData.FreeSomeMemory();
        }
        void SaveIndex()
        {
            
            StreamWriter sw = null;
            System.IO.Packaging.Package package;

            package = System.IO.Packaging.Package.Open(IndexPath, FileMode.Create);
            // FileMode.Create on the line above replaces any earlier index file, so each save
            // holds the whole index.
            Uri data = new Uri("/Index.xip", UriKind.Relative);
            System.IO.Packaging.PackagePart part = package.CreatePart(data, "text/plain", System.IO.Packaging.CompressionOption.SuperFast);
            sw = new StreamWriter(part.GetStream());
            Index j = new Index
            {
                IDbyType= IDbyType,
                ObyFields= ObyFields
                
            };
            sw.WriteLine(Newtonsoft.Json.JsonConvert.SerializeObject(j));
            sw.Dispose();
            package.Close();
            GC.Collect();
        }
        void LoadIndex() 
        {
            

            System.IO.Packaging.Package package;
            System.IO.Packaging.PackagePart part = null;
            package = System.IO.Packaging.Package.Open(IndexPath);
            Uri data = new Uri("/Index.xip", UriKind.Relative);
            part = package.GetPart(data);
            var sr = new StreamReader(part.GetStream());
            string ReadString = sr.ReadToEnd();
            sr.Dispose();
            // Only the two maps come back; bucket contents stay in SysData pages until GetObject
            // loads them.
            Index j =(Index) Newtonsoft.Json.JsonConvert.DeserializeObject(ReadString, typeof(Index));
            package.Close();
            IDbyType = j.IDbyType;
            ObyFields = j.ObyFields;
            GC.Collect();
        }
        /// <summary>
        /// The first object of a type creates one bucket object per public field; later objects of
        /// that type reuse them, since the same full name gives the same field set.
        /// </summary>
        public void AddObject(InternalObject o)
        {

            string type = o.dataType;
            if (IDbyType.ContainsKey(type))
            {

                List<long> tmp = IDbyType[type];
                tmp.Add(o.ID);
            }
            else
            {
                List<long> tmp = new List<long>();
                tmp.Add(o.ID);
                IDbyType.Add(type, tmp);
            }

            if (ObyFields.ContainsKey(type))
            {
                FieldInfo[] fields = o.Data.GetType().GetFields();
                for (int i = 0; i < fields.Length; i++)
                {
                    FieldInfo field = fields[i];
                    object value = field.GetValue(o.Data);
                    string FieldName = field.Name;
                    // Loads the field's bucket object, reading its whole page from disk if it was
                    // unloaded.
                    InternalObject tmp = SysData.GetObject(ObyFields[type][FieldName]);
                    // Buckets key on GetHashCode, with 0 for a null field value, so unequal values
                    // with the same hash share a bucket.
                    int hash = value?.GetHashCode() ?? 0;
                    Dictionary<int, List<long>> data = (Dictionary<int, List<long>>)tmp.Data;
                    // Bucket list is changed in place; the setter is not used, so isChanged is set
                    // here for Dispose to rewrite the bucket object.
                    tmp.isChanged = true;
                    // Example: a first Age of 30 seeds the bucket hash(30) -> [id1]; a second
                    // object with Age 30 appends id2 to that same list.
                    if (!data.ContainsKey(hash))
                    {
                        List<long> FinalList = new List<long>();
                        FinalList.Add(o.ID);
                        data.Add(hash, FinalList);
                    }
                    else
                    {
                        List<long> tmp2 = data[hash];
                        tmp2.Add(o.ID);
                    }
                }
            }
            else
            {
                // Each field gets a fresh bucket table seeded with this object's ID, stored as a
                // new SysData object; only its ID is kept in FieldsBinding.
                Dictionary<string, long> FieldsBinding = new Dictionary<string, long>();
                FieldInfo[] fields = o.Data.GetType().GetFields();
                for (int i = 0; i < fields.Length; i++)
                {
                    FieldInfo field = fields[i];

                    string FieldName = field.Name;
                    object value = field.GetValue(o.Data);
                    int hash = value?.GetHashCode() ?? 0;

                    Dictionary<int, List<long>> data = new Dictionary<int, List<long>>();
                    List<long> tmp = new List<long>();
                    tmp.Add(o.ID);
                    data.Add(hash, tmp);
                    InternalObject NewSysData = new InternalObject(data);
                    FieldsBinding.Add(FieldName, NewSysData.ID);
                    // SysData.AddObject may write a page when its buffer reaches quote.
                    SysData.AddObject(NewSysData);

                }
                ObyFields.Add(type, FieldsBinding);

            }

        }

        /// <summary>
        /// Finds buckets by rehashing the current field values; QueryManager.Set calls this before
        /// assigning new data for that reason.
        /// </summary>
        public void DeleteObject(InternalObject o)
        {
            string type = o.dataType;
            IDbyType[type].Remove(o.ID);
            FieldInfo[] fields = o.Data.GetType().GetFields();
            for (int i = 0; i < fields.Length; i++)
            {
                FieldInfo field = fields[i];
                object value = field.GetValue(o.Data);
                string FieldName = field.Name;
                InternalObject tmp = SysData.GetObject(ObyFields[type][FieldName]);
                tmp.isChanged = true;
                int hash = value?.GetHashCode() ?? 0;
                Dictionary<int, List<long>> data = (Dictionary<int, List<long>>)tmp.Data;
                    data[hash].Remove(o.ID);
                    
                }
            
            

        }
        /// <summary>
        /// Returns the list held in the map, not a copy, or null for a type never added.
        /// </summary>
        public List<long> GetIDbyType(string type)
        {
            if (IDbyType.ContainsKey(type))
                return IDbyType[type];
            else
                return null;
        }
        /// <summary>
        /// Returns the bucket list itself for the value's hash, so it can hold objects whose field
        /// value differs but hashes the same; null when the type, field or hash is unknown.
        /// </summary>
        public List<long> GetIDbyField (string type,string field,object value)
        {
            
            // KeyNotFoundException comes from ObyFields for an unknown type or field name.
            try
            {
                InternalObject tmp = SysData.GetObject(ObyFields[type][field]);
                Dictionary<int, List<long>> data = (Dictionary<int, List<long>>)tmp.Data;
                int hash = value?.GetHashCode() ?? 0;

                if (data.ContainsKey(hash))
                {
                    return data[hash];
                }
                else
                {
                    return null;
                }
            }
            catch (KeyNotFoundException)
            {
                return null;
            }

          


        }
        

    }
}
