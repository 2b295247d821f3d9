/*
 * Writes a batch of InternalObjects to its own package file and later reads them back. Contain
 * lists the IDs written, Dead lists the IDs whose stored copy is no longer current, and Prob holds
 * the batch's average Prob. Before writing, the constructor refreshes each object's Prob and
 * serializes its Data. LoadPageData deserializes the stored objects, drops the dead ones and
 * rebuilds each live object's Data from its stored type name.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO.Packaging;
using System.IO;
using Newtonsoft.Json;
namespace BerserkDB
{
    public class Page
    {
        [JsonProperty("FN")]
        public string FileName;

        /// <summary>
        /// Mean of the objects' Prob values, taken before SavePageData updates them.
        /// </summary>
        public double Prob;
        
        [JsonProperty("CNT")]
        public List<long> Contain = new List<long>();
        [JsonProperty("D")]
        public List<long> Dead = new List<long>();

        public Page(string FileName, List<InternalObject> lo)
        {

            this.FileName = FileName;
            // For example, two objects with Prob 1 and 3 give a Prob of 4 / 2 = 2.
            double prob = 0;
            foreach (InternalObject o in lo)
            {
                prob += o.Prob;
                Contain.Add(o.ID);
            }
            Prob = prob / Contain.Count;
            SavePageData(lo);

        }
        public Page() { }
        public void Delete(InternalObject o)
        {
            // Removes the object's share from the mean. For example, three objects averaging 2,
            // minus one with Prob 5, leave (6 - 5) / 2 = 0.5; removing the last object leaves 0.
            Prob = Contain.Count > 1 ? (Prob * Contain.Count - o.Prob) / (Contain.Count - 1) : 0;
            Contain.Remove(o.ID);
            Dead.Add(o.ID);

        }
        void SavePageData(List<InternalObject> iData)
        {
            for (int i = 0; i < iData.Count; i++)
            {
                InternalObject o = iData[i];
                // Each object's Prob and SerializedData are refreshed on save, so the page holds
                // the current Data as JSON.
                o.UpdataProb();
                o.SerializedData = JsonConvert.SerializeObject(o.Data);
            }

            StringBuilder sb = new StringBuilder();
            StringWriter w1 = new StringWriter(sb);
            JsonSerializer serializer = new JsonSerializer();
            // Serialized before the package opens, so a failure leaves no open, locked page file.
            serializer.Serialize(w1, iData);
            Package package = Package.Open(FileName, FileMode.Create);
            PackagePart part = package.CreatePart(new Uri("/page.txt", UriKind.Relative), "text/plain", CompressionOption.Normal);
            StreamWriter sw = new StreamWriter(part.GetStream());



            sw.WriteLine(sb.ToString());
            sw.Dispose();
            package.Close();

            GC.Collect();


        }
        public List<InternalObject> LoadPageData()
        {
            Package package = Package.Open(FileName);


            PackagePart part = package.GetPart(new Uri("/page.txt", UriKind.Relative));


            StreamReader sr = new StreamReader(part.GetStream());
            string data = sr.ReadToEnd();
            sr.Dispose();
            List<InternalObject> iData
                = (List<InternalObject>)JsonConvert.DeserializeObject(data, typeof(List<InternalObject>));

            package.Close();
            // The index steps back after a removal so the next entry is not skipped.
            for (int i = 0; i < iData.Count; i++)
            {

                InternalObject io = iData[i];
                if (Dead.Contains(io.ID))
                {
                    iData.RemoveAt(i);
                    i--;
                }
                else
                {
                    // When Type.GetType cannot resolve the full name alone, the assembly path
                    // recorded at save time is loaded instead.
                    Type t = Type.GetType(io.dataType);
                    if (t == null)
                    {
                        System.Reflection.Assembly assembly = System.Reflection.Assembly.LoadFile(io.assembly);
                        t = assembly.GetType(io.dataType);
                    }
                    // Setting Data marks the fresh object changed, so a later eviction or Dispose
                    // rewrites it to a new page.
                    io.Data = JsonConvert.DeserializeObject(io.SerializedData, t);
                }

            }
            Contain.Clear();
            GC.Collect();
            return iData;

        }

    }
}
