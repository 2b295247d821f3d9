using System;
using Newtonsoft.Json;
using System.Runtime.Serialization;
using System.Reflection;
namespace BerserkDB
{
    /// <summary>
    /// ID, Prob, the type name, the assembly path and the JSON payload are saved to the page file.
    /// Access statistics live only in memory.
    /// </summary>
    public class InternalObject
    {
        [JsonProperty("SD")]
        public string SerializedData;

        [JsonProperty("DT")]
        public string dataType;
        [JsonProperty("Asm")]
        public string assembly;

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
        public object Data{
            // Every read counts as an access, and that count feeds Prob and so the eviction order.
            get{
                AccessCount++;
                return data;
            }
            set{
               AccessCount++;
                // Any assignment marks the object changed, even one with the same value.
                isChanged=true;
                data = value;
            }
        }
        
public void UpdataProb(){
AccessCount++;
// Whole clock minutes since the load. For example, a load at 9:58 and a call at 10:02 give 4.
long minutes=DateTime.Now.Ticks/TimeSpan.TicksPerMinute-LoadT.Ticks/TimeSpan.TicksPerMinute;
if(minutes!=0){
// For example, 7 accesses over 2 minutes give 3.5, and with an old Prob of 1 the new Prob is 2.25.
Prob=((double)AccessCount/minutes+Prob)/2;
}
}
        public InternalObject(object data)
        {
            this.AccessCount = 0;
            this.data = data;
            // The ID is a product of hashes. QueryManager.AddObject moves it up until it is
            // unique.
            this.ID = DateTime.Now.GetHashCode() * data.GetHashCode()*data.GetType().FullName.GetHashCode();
            this.isChanged = false;
           this.LoadT = DateTime.Now;
            this.Prob = 0;
            this.SerializedData = "";
            Type t = data.GetType();
            dataType = t.FullName;
            assembly = t.Assembly.Location;

        }
        public InternalObject(){
            this.AccessCount = 0;
            this.isChanged = false;
            this.LoadT = DateTime.Now;
        }

    }
    public struct ExternalObject
    {
        public long ID;
        public object Data;
        public ExternalObject(InternalObject o )
        {
            Data = o.Data;
            ID = o.ID;
        }


    }
    /// <summary>
    /// The payload is the object's current Data as JSON, as its page stores it.
    /// </summary>
    [DataContract]
    public struct JSONObject
    {
        [DataMember]
        public long ID;
        [DataMember]
        public string Data;
        public JSONObject(InternalObject o)
        {
            this.Data = JsonConvert.SerializeObject(o.Data);
            ID = o.ID;
        }


    }
}
