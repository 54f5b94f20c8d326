/*
 * JSON request body that wraps one WebDetails object under the web key.
 */
using Newtonsoft.Json;
using System;

namespace Firebase.Cloud.Messaging.Fcm.Data
{
    [Serializable()]
    internal class RegistrationsRequestBody
    {
        [JsonProperty(PropertyName = "web")]
        internal WebDetails Web { get; set; }
    }
}
