/*
 * Public JSON shape with token and pushSet string fields, mapped by the names in the JsonProperty
 * attributes.
 */
using Newtonsoft.Json;
using System;

namespace Firebase.Cloud.Messaging.Fcm
{
    [Serializable()]
    public class FcmResponce
    {
        [JsonProperty(PropertyName = "token")]
        public string Token { get; set; }

        [JsonProperty(PropertyName = "pushSet")]
        public string PushSet { get; set; }
    }
}
