namespace Firebase.Cloud.Messaging.Engine
{
    /// <summary>
    /// Registration data with FCM registration token.
    /// </summary>
    public class FirebaseRegistration : Registration
    {
        /// <summary>
        /// The FCM token is held next to the base registration data, which includes the private key
        /// and auth secret used for pushed messages.
        /// </summary>
        public FirebaseRegistration(
            string appId,
            ulong androidId,
            ulong securityToken,
            string fcmToken,
            byte[] privateKey,
            byte[] authenticationSecret)
            : base(appId, androidId, securityToken, privateKey, authenticationSecret)
        {
            this.Token = fcmToken;
        }

        /// <summary>
        /// Gets FCM registration token.
        /// </summary>
        public string Token { get; }
    }
}
