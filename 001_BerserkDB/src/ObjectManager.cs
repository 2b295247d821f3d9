/*
 * Stores InternalObjects in page files and tracks each one by ID in MetaData1, which holds its
 * page key and, when it is loaded, the object itself. MetaData2 maps page keys to Page records.
 * New objects wait in WriteBuffer until quote of them have built up, and then Commit writes them
 * as one page. Prob groups loaded objects by their Prob score so that FreeSomeMemory can evict the
 * lowest-scoring ones, rewriting changed ones first. GetObject reloads a whole page on demand, and
 * Dispose commits the remaining changes and saves both maps to the metadata package.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Packaging;
using Newtonsoft.Json;
using System.Linq;
namespace BerserkDB
{
    /// <summary>
    /// JSON shape of the metadata package, shared by SaveMetaData and LoadMetaData.
    /// </summary>
    public struct MetaData{
      public  Dictionary<long, OHandler> MetaData1;
      public  Dictionary<long, Page> MetaData2;

    }
    public class ObjectManager
    {
        /// <summary>
        /// ID to handle; it is public so QueryManager can check new IDs against it for collisions.
        /// </summary>
        public Dictionary<long, OHandler> MetaData1;
        Dictionary<long, Page> MetaData2;
        /// <summary>
        /// Objects not yet in any page; their handles keep pkey 0 until Commit.
        /// </summary>
        List<InternalObject> WriteBuffer = new List<InternalObject>();
        /// <summary>
        /// Prob value to the loaded objects with that value, used as the eviction order.
        /// </summary>
        Dictionary<double, List<InternalObject>> Prob;

        string MetaDataPath;

        int quote;
        double PQuote;
        /// <summary>
        /// quote is the WriteBuffer size that triggers a commit, and PQuote is the fraction of
        /// loaded objects that FreeSomeMemory evicts. Prob starts empty even for an existing
        /// database, because nothing is loaded yet.
        /// </summary>
        public ObjectManager(int quote, string MetaDataPath, bool newDB, double PQuote)
        {
            this.PQuote = PQuote;
            this.quote = quote;
            this.MetaDataPath = MetaDataPath;
            if (newDB)
            {
                MetaData1 = new Dictionary<long, OHandler>();
                MetaData2 = new Dictionary<long, Page>();
            }
            else
            {
                LoadMetaData();
            }
            Prob = new Dictionary<double, List<InternalObject>>();
        }
        public void Dispose()
        {
            // Loaded, changed objects that are already in a page go to a new page, and the old
            // copy is marked dead, as FreeSomeMemory does for the objects it evicts.
            foreach (OHandler oh in MetaData1.Values)
            {
                if (oh.isLoaded && oh.o.isChanged && MetaData2.ContainsKey(oh.pkey))
                {
                    MetaData2[oh.pkey].Dead.Add(oh.o.ID);
                    WriteBuffer.Add(oh.o);
                }
            }
            // Everything buffered and changed is written before the metadata is saved, so the
            // saved handles point at the new pages.
            Commit();
            SaveMetaData();
        }
        public void AddObject(InternalObject o)
        {
           
            WriteBuffer.Add(o);
            // An ID already in MetaData1 makes Dictionary.Add throw.
            MetaData1.Add(o.ID, new OHandler() { o = o, pkey = 0,isLoaded=true });

            if (Prob.ContainsKey(o.Prob))
            {
                Prob[o.Prob].Add(o);
            }
            else
            {
                List<InternalObject> lo=new List<InternalObject>();
                lo.Add(o);
                Prob.Add(o.Prob, lo);
            }
                // For example, with a quote of 100, the hundredth buffered object makes a page of
                // all 100.
                if (WriteBuffer.Count >= quote)
            {
                Commit();
            }
        }
        public void Commit()
        {
            if (WriteBuffer.Count != 0)
            {
                // The page file name is the metadata path minus its last four characters, plus a
                // Guid and ".zip", so pages sit beside the metadata file.
                Page page = new Page(GenerateFileName(MetaDataPath.Substring(0, MetaDataPath.Length - 4)), WriteBuffer);
                // The key mixes the clock's and the page's hash codes, then counts up by one until
                // it is unused in MetaData2.
                long hash = DateTime.Now.GetHashCode() * page.GetHashCode();
                while (MetaData2.ContainsKey(hash))
                {
                    hash += 1;
                }
                MetaData2.Add(hash, page);
                // Each handle now points at the new page, and the objects stay loaded.
                foreach (InternalObject o in WriteBuffer)
                {
                    OHandler oh = new OHandler() { o = o, pkey = hash, isLoaded = true };
                    MetaData1[o.ID] = oh;
                }
                WriteBuffer = new List<InternalObject>();
            }
        }
        public void DeleteObject(long ID)
        {
            // An unknown ID throws KeyNotFoundException here.
            OHandler helper = MetaData1[ID];
            long pkey = helper.pkey;
            if (MetaData2.ContainsKey(pkey))
            {
                // The page entry stays for the other objects in it; the page's Dead list makes
                // LoadPageData skip this one.
                MetaData2[pkey].Delete(helper.o);
            }
            else
            {
                // An uncommitted object has pkey 0 and is just dropped from WriteBuffer.
                WriteBuffer.Remove(helper.o);
            }
            // A deleted object leaves Prob too, so FreeSomeMemory never picks it.
            foreach (List<InternalObject> lo in Prob.Values)
                lo.Remove(helper.o);
            MetaData1.Remove(ID);
        }
        /// <summary>
        /// A loaded object is returned directly. Otherwise its whole page is read, and every live
        /// object in it that is not yet loaded gets loaded and added to Prob, so one miss also
        /// loads the rest of that page.
        /// </summary>
        public InternalObject GetObject(long ID)
        {
            OHandler oh = MetaData1[ID];
            if (oh.isLoaded) return oh.o;
            else
            {
                InternalObject res = null;
                List<InternalObject> lio = MetaData2[oh.pkey].LoadPageData();
                foreach (InternalObject o in lio)
                {

                    // Objects that are already loaded keep their in-memory copy, which may hold
                    // changes newer than the page.
                    if (!MetaData1[o.ID].isLoaded)
                    {
                        var oh2 = MetaData1[o.ID];
                        oh2.o = o;
                        oh2.isLoaded = true;
                        MetaData1[o.ID] = oh2;


                        if (Prob.ContainsKey(o.Prob))
                        {
                            Prob[o.Prob].Add(o);
                        }
                        else
                        {
                            List<InternalObject> lo = new List<InternalObject>();
                            lo.Add(o);
                            Prob.Add(o.Prob, lo);
                        }
                        if (o.ID == ID) res = o;
                    }
                }
                // Reading Data bumps AccessCount, so this call counts as an access.
                _ = res.Data;
                return res;
            }

        }
        /// <summary>
        /// Evicts PQuote of the loaded objects, lowest Prob first. For example, 40 loaded objects
        /// with a PQuote of 0.25 give (int)10.0 = 10 evictions.
        /// </summary>
        public void FreeSomeMemory()
        {
            // Committing first gives every buffered object a real page key before eviction looks
            // up pages.
            Commit();
            int loaded = 0;
            foreach(var x in Prob.Values)
loaded+=x.Count;

            int toFree=(int)(loaded*PQuote);
            int count=0;
            List<long> ToDispose=new List<long>();
            while (count < toFree)
            {
                // Min throws if Prob becomes empty before toFree objects are evicted.
                double minprob=Prob.Keys.Min();

                while (count < toFree)
                {
                    // An emptied group is removed, and the outer loop then picks the next lowest
                    // Prob.
                    if (Prob[minprob].Count == 0)
                    {
                        Prob.Remove(minprob);
                        break;

                    }
                    InternalObject o = Prob[minprob][0];
                    Prob[minprob].RemoveAt(0);
                    count++;

                    OHandler oh = MetaData1[o.ID];
                    // A changed object is marked dead in its old page and queued for a new page
                    // before its memory is dropped, so the change survives a later reload.
                    if (o.isChanged)
                    {
                        Page p = MetaData2[oh.pkey];
                        p.Dead.Add(o.ID);
                        WriteBuffer.Add(o);
                        if (WriteBuffer.Count == quote)
                            Commit();
                    }
                    ToDispose.Add(o.ID);
                }


               
            }
            // Flushes the rewritten objects so that their handles carry the new page keys before
            // they are unloaded.
            Commit();
            foreach(long key in ToDispose){
                // The handle keeps the page key as read after the commit, so a changed object
                // reloads from its new page.
                OHandler helper=new OHandler(){isLoaded=false,o=null,pkey=MetaData1[key].pkey};
                MetaData1[key] = helper;


            }
            GC.Collect();
        }
        string GenerateFileName(string p)
        {

            // A new Guid names each page, so two pages made within the same clock tick do not
            // overwrite each other.
            return p + Guid.NewGuid().ToString()+".zip";
        }
        void LoadMetaData()
        {
            // A package with a /MetaData.ini part must already exist at MetaDataPath.
            Package package = Package.Open(MetaDataPath);

            PackagePart part = package.GetPart(new Uri("/MetaData.ini", UriKind.Relative));

            StreamReader sr = new StreamReader(part.GetStream());
            string data = sr.ReadToEnd();
            sr.Dispose();
            MetaData helper = (MetaData)JsonConvert.DeserializeObject(data, typeof(MetaData));

            package.Close();
            MetaData1 = helper.MetaData1;
            MetaData2 = helper.MetaData2;
            GC.Collect();
        }
        void SaveMetaData()
        {
            // FileMode.Create replaces the earlier package; because of OHandler's JsonIgnore
            // fields, only page keys are written for handles.
            Package package = Package.Open(MetaDataPath, FileMode.Create);
            PackagePart part = package.CreatePart(new Uri("/MetaData.ini", UriKind.Relative), "text/plain", CompressionOption.SuperFast);
            StreamWriter sw = new StreamWriter(part.GetStream());
            MetaData helper = new MetaData()
            {
                MetaData1 = this.MetaData1,
                MetaData2 = this.MetaData2

            };
            sw.WriteLine(JsonConvert.SerializeObject(helper));
            sw.Dispose();
            package.Close();
            GC.Collect();
       }
    }
}
