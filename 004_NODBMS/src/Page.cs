/*
 * Writes a batch of objects into one compressed package file and reads them back, tracking which
 * IDs in the file are still live. Contain and Dead are saved in the metadata with the page, so a
 * dead copy stays in the file and is only skipped on load. Prob holds the mean Prob of the objects
 * when the page was made, adjusted by Delete.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System;
using System.IO;
using System.IO.Packaging;
using System.Linq;

namespace NODBMS
{
    public class Page
    {
        [JsonProperty("FN")]
        public String FileName;
  
        public double Prob;//total
        [JsonProperty("CNT")]
        public List<long> Contain=new List<long>();//ID
        [JsonProperty("D")]
        public List<long> Dead = new List<long>();//ID
        /// <summary>
        /// Commit only builds pages from non-empty buffers, so Contain.Count is nonzero here; the
        /// mean uses Prob values from before SavePageData updates them.
        /// </summary>
        public Page(string FileName, List<InternalObject> lo)
        {
            this.FileName = FileName;
            double temp = 0;
            foreach(InternalObject o in lo)
            {
                
                temp += o.Prob;
                this.Contain.Add(o.ID);
            }
            Prob = (temp / (this.Contain.Count));
            SavePageData(lo);
        }
        public Page()
        {
        }
        /// <summary>
        /// Adjusts the average for one fewer object; with no object left it is 0.
        /// </summary>
        public void Delete(InternalObject o)
        {
            // Example: three objects averaging 0.4 total 1.2; deleting one at 0.1 gives (1.2 -
            // 0.1) / 2 = 0.55.
            this.Prob = Contain.Count > 1 ? (this.Prob*Contain.Count-o.Prob)/(Contain.Count-1) : 0;
            this.Contain.Remove(o.ID);
            this.Dead.Add(o.ID);
        }



        /// <summary>
        /// Each object's Prob is refreshed and its Data turned into SerializedData first, because
        /// Data itself is JsonIgnore and only SD carries the value into the file.
        /// </summary>
        void SavePageData(List<InternalObject> iData)
        {
            for (int i = 0; i < iData.Count; i++)
            {
                InternalObject t = iData[i];
                t.UpdataProb();
                t.SerializedData = Newtonsoft.Json.JsonConvert.SerializeObject(t.Data);
            }
            StreamWriter sw = null;
            var sb = new System.Text.StringBuilder();
            var sw2 = new StringWriter(sb);
            var serializer = new JsonSerializer();
            Package package;
            // Serialized before the package opens, so a failure leaves no open, locked page file.
            serializer.Serialize(sw2, iData);

            package = Package.Open(FileName, FileMode.Create);
            Uri data = new Uri("/page.txt", UriKind.Relative);
            PackagePart part = package.CreatePart(data, "text/plain", CompressionOption.Normal);
            sw = new StreamWriter(part.GetStream());
            sw.WriteLine(sb.ToString());
            sw.Dispose();
            package.Close();
            GC.Collect();
        }
        public List<InternalObject> LoadPageData() 
        {
            StreamReader sr = null;
            Package package;
            PackagePart part = null;
            package = Package.Open(FileName);
            Uri data = new Uri("/page.txt", UriKind.Relative);
            part = package.GetPart(data);
            sr = new StreamReader(part.GetStream());
            var ReadString = sr.ReadToEnd();
            sr.Dispose();
            // The objects come back with ID, type name, Prob and SerializedData only; Data is
            // rebuilt below.
            List<InternalObject> ro = (List<InternalObject>)Newtonsoft.Json.JsonConvert.DeserializeObject(ReadString, typeof(List<InternalObject>));
            package.Close();
            for(int i =0; i<ro.Count;i++)
            {
                InternalObject io = ro[i];
                // Dead IDs are removed; stepping i back keeps the element that shifted into slot i
                // from being skipped.
                if (Dead.Contains(io.ID))
                {
                    ro.RemoveAt(i);
                    i--;
                }
                else
                {
                // Type.GetType finds a plain name only in mscorlib and NODBMS, so the assemblies
                // already loaded are searched next.
                Type t = System.Type.GetType(io.dataType);
                if (t == null)
                    t = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(io.dataType)).FirstOrDefault(x => x != null);
                
                // Assigning through the Data setter counts one access and sets isChanged on each
                // loaded object.
                io.Data = Newtonsoft.Json.JsonConvert.DeserializeObject(io.SerializedData, t);
                }

            }

            
            Contain.Clear();
            GC.Collect();
            return ro;



        }
    }
}
