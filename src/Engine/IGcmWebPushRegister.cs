/*
 * Produces a WebPushRegistration asynchronously and takes a cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Firebase.Cloud.Messaging.Engine
{
    public interface IGcmWebPushRegister
    {
        Task<WebPushRegistration> Register(CancellationToken cancellationToken);
    }
}
