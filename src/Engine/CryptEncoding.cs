namespace Firebase.Cloud.Messaging.Engine
{
    /// <summary>
    /// The content encoding of web push messages.
    /// </summary>
    public enum CryptEncoding
    {
        AesGsm,
    }
}
