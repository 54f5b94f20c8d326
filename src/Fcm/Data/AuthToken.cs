/*
 * JSON shape of an auth token with expiresIn and token fields. ExpiresIn is kept as a string and
 * is not parsed.
 */
using Newtonsoft.Json;
using System;

namespace Firebase.Cloud.Messaging.Fcm.Data
{
    [Serializable()]
    internal class AuthToken
    {
        [JsonProperty(PropertyName = "expiresIn")]
        public string ExpiresIn { get; set; }

        [JsonProperty(PropertyName = "token")]
        public string Token { get; set; }
    }
}
