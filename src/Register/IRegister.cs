/*
 * Runs a registration and returns the resulting Registration; it takes a cancellation token.
 */
using Firebase.Cloud.Messaging.Engine;
using System.Threading;
using System.Threading.Tasks;

namespace Firebase.Cloud.Messaging.Register
{
    public interface IRegister
    {
        Task<Registration> RegisterAndSend(CancellationToken cancellationToken);
    }
}
