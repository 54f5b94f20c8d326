/*
 * JSON reply holding a nested AuthToken plus fid, name and refreshToken strings. FcmRegister reads
 * AuthToken.Token from it to authorize the registrations request.
 */
using Newtonsoft.Json;
using System;

namespace Firebase.Cloud.Messaging.Fcm.Data
{
    [Serializable()]
    internal class InstallationsResponseData
    {
        [JsonProperty(PropertyName = "authToken")]
        public AuthToken AuthToken { get; set; }

        [JsonProperty(PropertyName = "fid")]
        public string Fid { get; set; }

        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }

        [JsonProperty(PropertyName = "refreshToken")]
        public string RefreshToken { get; set; }
    }
}
