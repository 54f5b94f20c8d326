/*
 * Subscription details under the applicationPubKey, auth, endpoint and p256dh keys. The properties
 * are internal, but their JsonProperty attributes still make Newtonsoft.Json read and write them.
 */
using Newtonsoft.Json;
using System;

namespace Firebase.Cloud.Messaging.Fcm.Data
{
    [Serializable()]
    internal class WebDetails
    {
        [JsonProperty(PropertyName = "applicationPubKey")]
        internal string ApplicationPubKey { get; set; }

        [JsonProperty(PropertyName = "auth")]
        internal string Auth { get; set; }

        [JsonProperty(PropertyName = "endpoint")]
        internal string Endpoint { get; set; }

        [JsonProperty(PropertyName = "p256dh")]
        internal string P256dh { get; set; }
    }
}
