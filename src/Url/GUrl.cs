/*
 * Immutable pair of host and port; neither value is validated.
 */
namespace Firebase.Cloud.Messaging.Url
{
    public class GUrl
    {
        public GUrl(string host, int port)
        {
            this.Host = host;
            this.Port = port;
        }

        public string Host
        {
            get;
        }

        public int Port
        {
            get;
        }
    }
}
