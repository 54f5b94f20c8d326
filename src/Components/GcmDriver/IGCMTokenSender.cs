using System.Threading;
using System.Threading.Tasks;

namespace Firebase.Cloud.Messaging.Components.GcmDriver
{
    /// <summary>
    /// Hands a registration token on to whoever sends the pushes.
    /// </summary>
    public interface IGCMTokenSender
    {
        Task Send(string token, CancellationToken cancellationToken);
    }
}
