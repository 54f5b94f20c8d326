using System;

namespace Firebase.Cloud.Messaging.Engine
{
    /// <summary>
    /// Returns fixed defaults only. The checkin and registration URLs are constants, not values
    /// read from stored settings.
    /// </summary>
    public class GServicesSettings
    {
        private const long DefaultCheckinInterval = 172800L;
        private const long MinimumCheckinInterval = 43200L;
        private const string DefaultCheckinURL = "https://android.clients.google.com/checkin";
        // URL format for registration requests.
        private const string DefaultRegistrationURL = "https://android.clients.google.com/c2dm/register3";     
        private const string DefaultMCSHostname = "mtalk.google.com";
        private const int DefaultMCSMainSecurePort = 5228;
        public TimeSpan GetCheckinInterval()
        {
            return TimeSpan.FromMilliseconds(DefaultCheckinInterval);
        }
        public string GetCheckinUrl()
        {
            return DefaultCheckinURL;
        }
        public string GetRegistrationUrl()
        {
            return DefaultRegistrationURL;
        }
    }
}
