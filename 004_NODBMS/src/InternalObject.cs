using System;
using Newtonsoft.Json;
using System.Runtime.Serialization;
namespace NODBMS
{
    /// <summary>
    /// Wrapper stored in pages: payload as JSON text plus its type name, so it can be rebuilt on
    /// load.
    /// </summary>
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
        [JsonIgnore]
        public object Data
        {
            // Every read counts as an access and feeds the Prob score.
            get
            {
                AccessCount++;
                return data;
            }
            // Setting Data marks the object dirty so freeing memory rewrites it to a new page.
            set
            {
                AccessCount++;
                isChanged = true;
                data = value;
            }
        }
        /// <summary>
        /// Uses only the minute field, so the elapsed value can be negative or wrong across an hour
        /// boundary; integer division truncates, e.g. 7 accesses over 2 minutes gives 3.
        /// </summary>
        public void UpdataProb()
        {
            AccessCount++;
            if (DateTime.Now.Minute != LoadT.Minute)
            {
                Prob = (AccessCount / (DateTime.Now.Minute - LoadT.Minute) + Prob)/2;
            }
        }
        public InternalObject(object data)
        {
            
            AccessCount = 0;
            this.data = data;
            // ID mixes clock, value and type hashes; it is not unique, and QueryManager.AddObject
            // bumps it until free.
            ID = (DateTime.Now.GetHashCode() * data.GetHashCode() * data.GetType().FullName.GetHashCode());
            isChanged = false;
            LoadT = DateTime.Now;
            Prob = 0;
            SerializedData = "";
            // Full name is later passed to Type.GetType, which resolves it only for types it can
            // find from that name.
            dataType = data.GetType().FullName;
        }
        public InternalObject()
        {
            
            AccessCount = 0;
            isChanged = false;
            LoadT = DateTime.Now;
        }
        

     

    }

    /// <summary>
    /// Result handed to callers: ID plus the live Data object.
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
    /// JSON variant returns SerializedData, which is empty until the object has been written to a
    /// page.
    /// </summary>
    [DataContract]
    public struct JSONObject
    {



        public JSONObject(InternalObject o)
        {
            this.Data = o.SerializedData;
            this.ID = o.ID;
        }
        [DataMember]
        public Int64 ID;
        [DataMember]
        public String Data;
    }
}
