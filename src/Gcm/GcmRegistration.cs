/*
 * Immutable result of GcmRegister.Register: the token, the checkin's Android ID and security
 * token, and the generated app ID with its GUID suffix.
 */
namespace Firebase.Cloud.Messaging.Gcm
{
    public class GcmRegistration
    {
        public GcmRegistration(string token, ulong androidId, ulong securityToken, string appId)
        {
            this.Token = token;
            this.AndroidId = androidId;
            this.SecurityToken = securityToken;
            this.AppId = appId;
        }

        public string Token { get; }

        public ulong AndroidId { get; }

        public ulong SecurityToken { get; }

        public string AppId { get; }
    }
}
