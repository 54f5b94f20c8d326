/*
 * JSON shape with a heartbeats array of untyped elements and an integer version, mapped by the
 * JsonProperty names.
 */
using Newtonsoft.Json;
using System;

namespace Firebase.Cloud.Messaging.Fcm.Data
{
    [Serializable()]
    internal class Heartbeat
    {
        [JsonProperty(PropertyName = "heartbeats")]
        public object[] Heartbeats { get; set; }

        [JsonProperty(PropertyName = "version")]
        public int Version { get; set; }
    }
}
