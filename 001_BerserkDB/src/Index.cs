/*
 * Holds the two index maps that IndexingManager saves to and loads from JSON.
 */
using System;
using System.Collections.Generic;

namespace BerserkDB
{
    public struct Index
    {
        public Dictionary<string, List<long>> IDbyType;
        public Dictionary<string, Dictionary<string, long>> ObyFields;
    }
}
