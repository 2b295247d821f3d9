/*
 * Keeps two indexes: an in-memory map from type name to object IDs, and, for each type and field,
 * an index object that maps a field value's hash code to the IDs of the objects holding that
 * value. The index objects live in a separate ObjectManager. The constructor either loads both
 * maps from the package at IndexPath or starts with empty maps. Dispose writes the maps back and
 * then disposes the index store. AddObject and DeleteObject read every public field of an object's
 * Data by reflection and add or remove its ID under that field's hash, and GetIDbyType and
 * GetIDbyField answer lookups from these structures.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.IO.Packaging;
using Newtonsoft.Json;
namespace BerserkDB
{
public class IndexingManager
{
    /// <summary>
    /// Type full name to the IDs of objects of that type, in the order they were added.
    /// </summary>
    Dictionary<string, List<long>> IDbyType;
    /// <summary>
    /// Type full name, then field name, to the ID of the index object in SysData that holds that
    /// field's hash-to-IDs map.
    /// </summary>
    Dictionary<string, Dictionary<string, long>> ObyFields;
    /// <summary>
    /// Separate object store for the per-field index objects, with its own metadata file, write
    /// quota and eviction fraction.
    /// </summary>
    ObjectManager SysData;

    public string IndexPath;

    /// <summary>
    /// When newDB is true, both maps start empty; when it is false, a package with an /Index.xip
    /// part must already exist at IndexPath.
    /// </summary>
    public IndexingManager(string IndexPath, int quote, string IndexMetaDataPath, bool newDB,double PQuote)
    {
        SysData = new ObjectManager(quote, IndexMetaDataPath, newDB, PQuote);
        this.IndexPath = IndexPath;
        if (!newDB)LoadIndex();
        else
        {
            IDbyType = new Dictionary<string, List<long>>();
            ObyFields = new Dictionary<string, Dictionary<string, long>>();

        }

    }
    public void Dispose()
    {
        // The maps are saved before SysData is disposed, and SysData's Dispose then commits
        // changed index objects and writes its own metadata.
        SaveIndex();
        SysData.Dispose();
    }
    public void FreeSomeMemory()
    {
        SysData.FreeSomeMemory();
    }
    void SaveIndex()
    {

        // FileMode.Create replaces any earlier package, so the file holds only the current maps.
        Package package = Package.Open(IndexPath, FileMode.Create);
        PackagePart part = package.CreatePart(new Uri("/Index.xip", UriKind.Relative), "text/plain", CompressionOption.SuperFast);
        StreamWriter sw = new StreamWriter(part.GetStream());

        Index Ind = new Index()
        {
            IDbyType = this.IDbyType,
            ObyFields = this.ObyFields
        };
        // Both dictionaries are written as one JSON line in the single /Index.xip part.
        sw.WriteLine(JsonConvert.SerializeObject(Ind));
        sw.Dispose();
        package.Close();
        GC.Collect();
    }
    void LoadIndex()
    {
        Package package = Package.Open(IndexPath);

        PackagePart part = package.GetPart(new Uri("/Index.xip", UriKind.Relative));

        StreamReader sr = new StreamReader(part.GetStream());
        string data = sr.ReadToEnd();
        sr.Dispose();
        // The Index struct is the JSON shape that SaveIndex writes, so the two methods must agree
        // on it.
        Index helper = (Index)JsonConvert.DeserializeObject(data, typeof(Index));

        package.Close();
        IDbyType = helper.IDbyType;
        ObyFields = helper.ObyFields;
        GC.Collect();
    }
    public void AddObject(InternalObject o)
    {
       string type = o.dataType;
       // A type seen for the first time gets a new ID list; otherwise the ID is appended to the
       // existing list with no duplicate check.
       if (!IDbyType.ContainsKey(type))
       {
           List<long> LID = new List<long>();
           LID.Add(o.ID);
           IDbyType.Add(type, LID);
       }
       else
       {
           List<long> LID = IDbyType[type];
           LID.Add(o.ID);

       }

       // Once any object of this type has been added, its field index objects exist, so each
       // field's hash map is updated in place through SysData.
       if (ObyFields.ContainsKey(type))
       {
           FieldInfo[] fields = o.Data.GetType().GetFields();
           for (int i = 0; i < fields.Length; i++)
           {
               FieldInfo field = fields[i];
               object value = field.GetValue(o.Data);
               string name = field.Name;

               // Each field gets one index object that maps the value's hash code to a list of
               // IDs. The list is changed in place and never reassigned to Data, so isChanged is
               // set here for Dispose to write the object again.
               InternalObject io = SysData.GetObject(ObyFields[type][name]);
               io.isChanged = true;
               // A null field value goes to hash 0.
               int hash = value?.GetHashCode() ?? 0;
               Dictionary<int, List<long>> data = (Dictionary<int, List<long>>)io.Data;
               if (!data.ContainsKey(hash))
               {
                   List<long> Li = new List<long>();
                   Li.Add(o.ID);
                   data.Add(hash, Li);
               }
               else
               {
                   List<long> Li = data[hash];
                   Li.Add(o.ID);
               }


           }
        
            
       }
       else
       {
           // For the first object of a type, one new index object is made per public field, each
           // starting with a single hash entry for this object's ID, and each is registered in
           // SysData.
           Dictionary<string, long> fieldIndexes = new Dictionary<string, long>();

           FieldInfo[] fields = o.Data.GetType().GetFields();
           for (int i = 0; i < fields.Length; i++)
           {
               FieldInfo field = fields[i];
               string name = field.Name;
               object value = field.GetValue(o.Data);
               int hash = value?.GetHashCode() ?? 0;
               Dictionary<int, List<long>> data = new Dictionary<int, List<long>>();
               List<long> L2 = new List<long>();
               L2.Add(o.ID);
               data.Add(hash, L2);
               InternalObject io = new InternalObject(data);
               fieldIndexes.Add(name, io.ID);
               SysData.AddObject(io);
               
               

               
           }
           // The type's field map is registered only after every field has its index object.
           ObyFields.Add(type, fieldIndexes);

       }
    }
    /// <summary>
    /// Removes the ID from the type list and from each field's hash bucket, which it finds from the
    /// object's current Data, so it must run before Data is replaced, as QueryManager.Set does.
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
            string name = field.Name;

            InternalObject io = SysData.GetObject(ObyFields[type][name]);
            // The object is marked changed because the bucket list is edited in place.
            io.isChanged = true;
            int hash = value?.GetHashCode() ?? 0;
            Dictionary<int, List<long>> data = (Dictionary<int, List<long>>)io.Data;
            data[hash].Remove(o.ID);

        }

    }
    public List<long> GetIDbyType(string type)
    {
        // Returns the live list rather than a copy, so callers see later adds and removes.
        if (IDbyType.ContainsKey(type)) return IDbyType[type];
        else return null;
    }
    /// <summary>
    /// Values are matched only by hash code, so unequal values that share a hash return each
    /// other's IDs. A null value finds the objects whose field is null.
    /// </summary>
    public List<long> GetIDbyField(string type, string field, object value)
    {
        // An unknown type or field name makes a dictionary lookup throw KeyNotFoundException,
        // which is turned into null, as a missing hash is.
        try
        {
            InternalObject io = SysData.GetObject(ObyFields[type][field]);
            Dictionary<int, List<long>> data = (Dictionary<int, List<long>>)io.Data;
            int hash = value?.GetHashCode() ?? 0;
            if (data.ContainsKey(hash))
            {
                // The bucket list itself is returned, shared with the index object.
                return data[hash];
            }
            else return null;
        }
        catch (KeyNotFoundException)
        {
            return null;
        }
    }
}
}
