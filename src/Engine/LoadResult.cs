/*
 * Holds a set of values in one object: a success flag, a flag for a missing store, identifiers and
 * keys, timestamps, and keyed collections of messages and settings. The collections are created in
 * the constructor and have only getters, so they are never null and callers fill them in place.
 * Scalars start at their defaults.
 */
using Google.Protobuf;
using System;
using System.Collections.Generic;

namespace Firebase.Cloud.Messaging.Engine
{
    public class LoadResult
    {
        public LoadResult()
        {
            IncomingMessages = new List<string>();
            OutgoingMessages = new SortedDictionary<string, IMessage>();
            GServicesSettings = new SortedDictionary<string, string>();
            // A HashSet, so adding the same account twice keeps a single entry.
            LastCheckinAccounts = new HashSet<string>();
            HeartbeatIntervals = new SortedDictionary<string, int>();
            InstanceIdData = new SortedDictionary<string, string>();
        }
        public bool Success { get; set; }
        public List<string> IncomingMessages { get; }
        public SortedDictionary<string, IMessage> OutgoingMessages { get; }
        public bool StoreDoesNotExist { get; set; }
        public ulong AndroidId { get; set; }
        public ulong SecurityToken { get; set; }
        /// <summary>
        /// PrivateKey and AuthenticationSecret stay null until assigned, unlike the collections.
        /// </summary>
        public byte[] PrivateKey { get; set; }
        public byte[] AuthenticationSecret { get; set; }
        public DateTime LastValidatedUtc { get; set; }
        public string AuthorizedEntity { get; set; }
        public HashSet<string> LastCheckinAccounts { get; }
        public DateTime LastTokenFetchTime { get; set; }
        public SortedDictionary<string, int> HeartbeatIntervals { get; }
        public SortedDictionary<string, string> InstanceIdData { get; }
        public SortedDictionary<string, string> GServicesSettings { get; }
        public string GServicesDigest { get; set; }
        public DateTime LastCheckinTime { get; set; }
    }
}
