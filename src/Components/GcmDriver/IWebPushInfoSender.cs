using Firebase.Cloud.Messaging.Engine;
using System.Threading;
using System.Threading.Tasks;

namespace Firebase.Cloud.Messaging.Components.GcmDriver
{
    /// <summary>
    /// Hands a web push subscription on to whoever sends the pushes.
    /// </summary>
    public interface IWebPushInfoSender
    {
        Task Send(string uri, byte[] publicKey, byte[] authSecret, CryptEncoding encoding, CancellationToken cancellationToken);
    }
}
