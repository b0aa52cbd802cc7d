/*
 * Holds one imported IP range and its uppercased country code, marked for binary and data-contract
 * serialization.
 */
using System;
using System.Runtime.Serialization;

namespace LogViewLib
{
    [Serializable]
    [DataContract]
    public class IPRange
    {
        [DataMember]
        public uint IPStart;
        [DataMember]
        public uint IPEnd;
        [DataMember]
        public string Country;
    }
}
