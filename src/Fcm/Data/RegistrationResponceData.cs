/*
 * JSON reply with name and token strings and a nested WebDetails object. FcmRegister uses its
 * Token as the final registration token.
 */
using Newtonsoft.Json;
using System;

namespace Firebase.Cloud.Messaging.Fcm.Data
{
    [Serializable()]
    internal class RegistrationResponceData
    {
        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }

        [JsonProperty(PropertyName = "token")]
        public string Token { get; set; }

        [JsonProperty(PropertyName = "web")]
        public WebDetails Web { get; set; }
    }
}
