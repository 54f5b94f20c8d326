/*
 * JSON request body with appId, authVersion, fid and sdkVersion strings. Newtonsoft.Json writes
 * each property under the camel-case name in its JsonProperty attribute.
 */
using Newtonsoft.Json;
using System;

namespace Firebase.Cloud.Messaging.Fcm.Data
{
    [Serializable()]
    internal class InstallationsRequestBody
    {
        [JsonProperty(PropertyName = "appId")]
        public string AppId { get; set; }

        [JsonProperty(PropertyName = "authVersion")]
        public string AuthVersion { get; set; }

        [JsonProperty(PropertyName = "fid")]
        public string Fid { get; set; }

        [JsonProperty(PropertyName = "sdkVersion")]
        public string SdkVersion { get; set; }
    }
}
