/*
 * Stores objects in batches. New and changed objects wait in WriteBuffer until quote of them are
 * there, then Commit writes them as one Page file. MetaData1 maps each object ID to a handler with
 * its page key and, while loaded, the object; MetaData2 maps page keys to pages. Prob groups
 * loaded objects by their Prob value, so FreeSomeMemory can drop the least used ones, and
 * GetObject brings a whole page back. Both maps are saved as JSON on Dispose and loaded by the
 * constructor for an existing database.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Packaging;
using Newtonsoft.Json;
using System.Linq;
namespace NODBMS
{
    /// <summary>
    /// OHandler's isLoaded and o are not serialized, so after loading every handler is unloaded and
    /// points only at its page.
    /// </summary>
    public struct MetaData
    {
        public Dictionary<long, OHandler> MetaData1;
        public Dictionary<long, Page> MetaData2;
    }
    public struct OHandler
    {
        [JsonIgnore]
        public bool isLoaded;
        /// <summary>
        /// 0 while the object sits in WriteBuffer without a page; Commit replaces it with the page
        /// key.
        /// </summary>
        public long pkey;
        [JsonIgnore]
        public InternalObject o;
    }
    public  class ObjectManager
    {
        
        List<InternalObject> WriteBuffer = new List<InternalObject>();
        public Dictionary<long, OHandler> MetaData1;
        Dictionary<long, Page> MetaData2;
        /// <summary>
        /// Keyed by each object's Prob when it entered the map; the values are loaded objects,
        /// taken in key order when freeing memory.
        /// </summary>
        Dictionary<double, List<InternalObject>> Prob;
        string MetaDataPath;
        /// <summary>
        /// Number of buffered objects that triggers a Commit; PQuote is the fraction of loaded
        /// objects FreeSomeMemory unloads.
        /// </summary>
        int quote;
        double PQuote;
        public ObjectManager(int quote,string MetaDataPath,bool newDB,double PQuote) 
        {
            this.PQuote = PQuote;
            this.quote = quote;
            this.MetaDataPath = MetaDataPath;
            if(newDB)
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
            // Loaded, changed objects that are already in a page are rewritten, and the old copy is
            // marked dead, as FreeSomeMemory does.
            foreach (OHandler h in MetaData1.Values)
            {
                if (h.isLoaded && h.o.isChanged && MetaData2.ContainsKey(h.pkey))
                {
                    MetaData2[h.pkey].Dead.Add(h.o.ID);
                    WriteBuffer.Add(h.o);
                }
            }
            // Commit runs before SaveMetaData so the pages it creates are in MetaData2, and
            // handlers hold their new keys, when saved.
            Commit();
            SaveMetaData();
        }

        public void AddObject(InternalObject o)
        {
            
            WriteBuffer.Add(o);
            // Add throws on a duplicate ID; QueryManager.AddObject picks an unused one first.
            MetaData1.Add(o.ID, new OHandler
            {
                o = o,
                pkey = 0,
                isLoaded = true,
            });
            if (Prob.ContainsKey(o.Prob))
            {
                Prob[o.Prob].Add(o);
            }
            else
            {
                List<InternalObject> L = new List<InternalObject>();
                L.Add(o);
                Prob.Add(o.Prob, L);
            }
            // Example: with quote 100, the hundredth buffered object writes all 100 into one new
            // page.
            if (WriteBuffer.Count >= quote)
            {
                Commit();
            }
          
        }
        public void  Commit()
        {
            if(WriteBuffer.Count != 0)
            {
                
                // Page files sit beside the metadata file: the last four characters of its path
                // are cut and a Guid plus .zip added, e.g. data/meta.zip gives
                // data/meta<guid>.zip.
                Page page = new Page(GenerateFileName(MetaDataPath.Substring(0, MetaDataPath.Length-4)), WriteBuffer);
                // The key is an int product of two hashes, stepped upward until no page uses it.
                long fileKey = DateTime.Now.GetHashCode() * page.GetHashCode();
                while(MetaData2.ContainsKey(fileKey))
                {
                    fileKey++;
                }
                MetaData2.Add(fileKey, page);
              
                foreach(InternalObject o in WriteBuffer)
                {
                    
                    OHandler tmp = new OHandler
                    {
                        o = o,
                        pkey = fileKey,
                        isLoaded = true,
                    };
                    // Every buffered object now points at the new page and stays loaded.
                    MetaData1[o.ID] = tmp;
                }
                WriteBuffer = new List<InternalObject>();
            }
            
        }
        /// <summary>
        /// The page entry stays for the other live objects in it; the object goes into the page's
        /// Dead list and leaves Prob, so FreeSomeMemory never picks it.
        /// </summary>
        public void DeleteObject(long o)
        {
            
            // Objects not yet committed have no page entry, so they are only dropped from
            // WriteBuffer.
            OHandler tmp = MetaData1[o];
            long temppkey = tmp.pkey;
            if (MetaData2.ContainsKey(temppkey))
            {
             
                MetaData2[temppkey].Delete(tmp.o);
               
                
            }
            else
            {
                WriteBuffer.Remove(tmp.o);
            }
            foreach (List<InternalObject> Olist in Prob.Values)
                Olist.Remove(tmp.o);
            MetaData1.Remove(o);
        }
        public InternalObject GetObject(Int64 ID)
        {

            
            // An unknown ID throws KeyNotFoundException.
            OHandler tmp = MetaData1[ID];
            if (tmp.isLoaded)
            {
              
                return tmp.o;
            }
            else
            {
                InternalObject LSO = null;
                List<InternalObject> LOT;
                // Loading is per page: every object in it that is not already in memory is loaded
                // and tracked in Prob, not just the one asked for.
                LOT = (MetaData2[tmp.pkey]).LoadPageData();
                
                
                foreach (InternalObject ot in LOT)
                {
                    // Objects already loaded keep their in-memory copy, which may hold changes
                    // newer than the page.
                    if (!MetaData1[ot.ID].isLoaded)
                    {
                        OHandler I = MetaData1[ot.ID];
                        I.o = ot;
                        I.isLoaded = true;
                        MetaData1[ot.ID] = I;


                        if (Prob.ContainsKey(ot.Prob))
                        {
                            Prob[ot.Prob].Add(ot);
                        }
                        else
                        {
                            List<InternalObject> L = new List<InternalObject>();
                            L.Add(ot);
                            Prob.Add(ot.Prob, L);
                        }








                        if (ot.ID == ID)
                            LSO = ot;
                    }
                }
               // Reading Data counts one more access for the requested object.
               _ = LSO.Data;
                return LSO;
            }


        }
        public void FreeSomeMemory()
        {
            
            // Commits first so every loaded object has a page in MetaData2 before its handler is
            // used below.
            Commit();
            int QuoteofObjects = 0;
            foreach (List<InternalObject> Olist in Prob.Values)
            {
                QuoteofObjects += Olist.Count;
            }
            // Example: 40 loaded objects with PQuote 0.25 give TargetQ 10; the cast truncates, so
            // 3 objects at 0.5 give 1.
            int TargetQ = (int)(QuoteofObjects * PQuote);
            int ReadyObj = 0;
            List<Int64> ObjToFree = new List<Int64>();
            
            while (ReadyObj < TargetQ)
            {
                
                while (ReadyObj < TargetQ)
                {
                    // Takes from the lowest Prob group first, dropping groups that have run empty.
                    double minprob = Prob.Keys.Min();
                    if (Prob[minprob].Count == 0 )
                    {
                       
                        Prob.Remove(minprob);

                    }
                    else
                    {
                      InternalObject OFree = Prob[minprob][0];
                       Prob[minprob].RemoveAt(0);
                        ReadyObj++;
                        OHandler loc = MetaData1[OFree.ID];
                        // A changed object is rewritten: its old copy is marked dead in its
                        // current page and it joins WriteBuffer for a new page.
                        if (OFree.isChanged)
                        {
                           Page tmp = MetaData2[loc.pkey];
                            tmp.Dead.Add(OFree.ID);
                            WriteBuffer.Add(OFree);
                            if (WriteBuffer.Count == quote)
                                
                                Commit();
                            

                        }
                        ObjToFree.Add(OFree.ID);

                    }

                }
               
                    
                
                



            }
            // Must run before the handlers are rebuilt, so the pkey read from MetaData1 is the new
            // page for rewritten objects.
            Commit();
           
            foreach (Int64 i in ObjToFree)
            {
                 
                // The handler keeps only the page key; the next GetObject for any object in that
                // page reloads it.
                OHandler temp = new OHandler
                {
                    isLoaded = false,
                    o = null,
                    pkey = MetaData1[i].pkey
                };
                MetaData1[i] = temp;
            }
            GC.Collect();


        }

        /// <summary>
        /// A new Guid names each page, so two pages made close together never share a file name.
        /// </summary>
        string GenerateFileName(string p)
        {
            return p+Guid.NewGuid().ToString()+".zip";
        }
        void LoadMetaData()
        {
            
            
            System.IO.Packaging.Package package;
            System.IO.Packaging.PackagePart part = null;
            package = System.IO.Packaging.Package.Open(MetaDataPath);
            Uri data = new Uri("/MetaData.ini", UriKind.Relative);
            part = package.GetPart(data);
            var sr = new StreamReader(part.GetStream());
            string ReadString = sr.ReadToEnd();
            sr.Dispose();
            MetaData tm =(MetaData) Newtonsoft.Json.JsonConvert.DeserializeObject(ReadString,typeof(MetaData));
            package.Close();
            MetaData1 = tm.MetaData1;
            MetaData2 = tm.MetaData2;
            GC.Collect();
            

        }
        void SaveMetaData()
        {

            StreamWriter sw = null;
            System.IO.Packaging.Package package;

            package = System.IO.Packaging.Package.Open(MetaDataPath, FileMode.Create);
             // FileMode.Create on the line above replaces the previous metadata file on each save.
             Uri data = new Uri("/MetaData.ini", UriKind.Relative);
            System.IO.Packaging.PackagePart part = package.CreatePart(data, "text/plain", System.IO.Packaging.CompressionOption.SuperFast);
            sw = new StreamWriter(part.GetStream());
            MetaData tm = new MetaData
            {
                MetaData1=MetaData1,
                MetaData2=MetaData2
            };
            sw.WriteLine(Newtonsoft.Json.JsonConvert.SerializeObject(tm));
            sw.Dispose();
            package.Close();
            GC.Collect();

        }

    }
}
