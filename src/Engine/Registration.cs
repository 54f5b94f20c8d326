namespace Firebase.Cloud.Messaging.Engine
{
    /// <summary>
    /// What every registration keeps: the app id, the device credentials from the checkin, and the
    /// private key and auth secret that decrypt the messages sent to it.
    /// </summary>
    public abstract class Registration
    {
        protected Registration(string appId, ulong androidId, ulong securityToken, byte[] privateKey, byte[] authenticationSecret)
        {
            this.AppId = appId;
            this.AndroidId = androidId;
            this.SecurityToken = securityToken;
            this.PrivateKey = privateKey;
            this.AuthenticationSecret = authenticationSecret;
        }

        public string AppId { get; }

        public ulong AndroidId { get; }

        public ulong SecurityToken { get; }

        public byte[] PrivateKey { get; }

        public byte[] AuthenticationSecret { get; }
    }
}
