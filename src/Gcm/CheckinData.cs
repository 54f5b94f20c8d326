/*
 * Immutable Android ID and security token from a GCM checkin; the registration request later uses
 * both in its AidLogin header.
 */
namespace Firebase.Cloud.Messaging.Gcm
{
    public class CheckinData
    {
        public CheckinData(ulong androidId, ulong securityToken)
        {
            this.AndroidId = androidId;
            this.SecurityToken = securityToken;
        }

        public ulong AndroidId { get; }

        public ulong SecurityToken { get; }
    }
}
