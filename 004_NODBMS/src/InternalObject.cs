/*
 * Wraps a stored value with its ID, type name and access statistics, and defines the two shapes
 * that reads hand back to callers. Only SD, DT, ID and P reach JSON. Data travels as the string in
 * SerializedData, which Page fills before saving and turns back into Data on load.
 */
using System;
using Newtonsoft.Json;
using System.Runtime.Serialization;
namespace NODBMS
{
    public class InternalObject
    {
        [JsonProperty("SD")]
        public String SerializedData;
        [JsonProperty("DT")]
        public string dataType;
        public long ID;
        [JsonIgnore]
        object data;
        [JsonIgnore]
        public bool isChanged;
        [JsonIgnore]
        public DateTime LoadT;
        [JsonIgnore]
        public long AccessCount;
        [JsonProperty("P")]
        public double Prob;
        /// <summary>
        /// Both getter and setter count an access; only the setter marks the object changed, so
        /// edits made inside the returned object are not flagged by it.
        /// </summary>
        [JsonIgnore]
        public object Data
        {
            get
            {
                AccessCount++;
                return data;
            }
            set
            {
                AccessCount++;
                isChanged = true;
                data = value;
            }
        }
        /// <summary>
        /// Uses the whole clock minutes since the load, e.g. 9:58 to 10:02 is 4; 7 accesses over 2
        /// minutes give 3.5.
        /// </summary>
        public void UpdataProb()
        {
            AccessCount++;
            long minutes = DateTime.Now.Ticks / TimeSpan.TicksPerMinute - LoadT.Ticks / TimeSpan.TicksPerMinute;
            if (minutes != 0)
            {
                // Blends the new rate with the old one, e.g. a rate of 3.5 with a previous Prob of
                // 1.5 gives 2.5; within the same whole minute Prob stays as it is.
                Prob = ((double)AccessCount / minutes + Prob)/2;
            }
        }
        public InternalObject(object data)
        {
            
            AccessCount = 0;
            this.data = data;
            // The three hashes are multiplied as int and wrap on overflow, so the ID lies in int
            // range; QueryManager.AddObject then steps it until it is unused.
            ID = (DateTime.Now.GetHashCode() * data.GetHashCode() * data.GetType().FullName.GetHashCode());
            isChanged = false;
            LoadT = DateTime.Now;
            Prob = 0;
            SerializedData = "";
            // Page.LoadPageData later finds the type from this full name, through Type.GetType or
            // the assemblies already loaded.
            dataType = data.GetType().FullName;
        }
        /// <summary>
        /// Used by Json.NET when pages are read; Data stays null until Page.LoadPageData fills it,
        /// and LoadT restarts at load time.
        /// </summary>
        public InternalObject()
        {
            
            AccessCount = 0;
            isChanged = false;
            LoadT = DateTime.Now;
        }
        

     

    }

    /// <summary>
    /// Holds a reference to the stored Data object, not a copy of it.
    /// </summary>
    public struct ExternalObject
    {

        public ExternalObject(InternalObject o)
        {
            this.Data = o.Data;
            this.ID = o.ID;
        }
      
        public Int64 ID;
        public Object Data;   
    }
    /// <summary>
    /// JSON variant returns the current Data as JSON, as its page stores it.
    /// </summary>
    [DataContract]
    public struct JSONObject
    {



        public JSONObject(InternalObject o)
        {
            this.Data = Newtonsoft.Json.JsonConvert.SerializeObject(o.Data);
            this.ID = o.ID;
        }
        [DataMember]
        public Int64 ID;
        [DataMember]
        public String Data;
    }
}
