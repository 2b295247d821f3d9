/*
 * Locates a stored object by its page key; only pkey is serialized.
 */
using Newtonsoft.Json;

namespace BerserkDB
{
    public struct OHandler{
        public long pkey;
        [JsonIgnore]
        public bool isLoaded;
        [JsonIgnore]
        public InternalObject  o;

    }
}
