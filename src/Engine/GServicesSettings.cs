/*
 * Supplies the check-in interval, the check-in and registration URLs, and the MCS host and port as
 * a GUrl. Each URL, host or port getter reads the environment again on every call, so a variable
 * changed while the process runs takes effect on the next call. The check-in interval has no such
 * override.
 */
using Firebase.Cloud.Messaging.Url;
using System;

namespace Firebase.Cloud.Messaging.Engine
{
    /// <summary>
    /// Returns fixed defaults, except that an environment variable of the same name replaces each
    /// of these when set: GCM_CHECKIN_URL, GCM_REGISTRATION_URL, GCM_MCS_HOSTNAME, GCM_MCS_PORT.
    /// </summary>
    public class GServicesSettings
    {
        /// <summary>
        /// In seconds: 172800 seconds is 48 hours, the value GetCheckinInterval returns.
        /// </summary>
        private const long DefaultCheckinInterval = 172800L;
        private const long MinimumCheckinInterval = 43200L;
        private const string DefaultCheckinURL = "https://android.clients.google.com/checkin";
        // URL format for registration requests.
        private const string DefaultRegistrationURL = "https://android.clients.google.com/c2dm/register3";     
        private const string DefaultMCSHostname = "mtalk.google.com";
        private const int DefaultMCSMainSecurePort = 5228;
        /// <summary>
        /// Always built from DefaultCheckinInterval; no environment variable is consulted.
        /// </summary>
        public TimeSpan GetCheckinInterval()
        {
            return TimeSpan.FromSeconds(DefaultCheckinInterval);
        }
        public string GetCheckinUrl()
        {
            return Environment.GetEnvironmentVariable("GCM_CHECKIN_URL") ?? DefaultCheckinURL;
        }
        public string GetRegistrationUrl()
        {
            return Environment.GetEnvironmentVariable("GCM_REGISTRATION_URL") ?? DefaultRegistrationURL;
        }
        public GUrl GetMCSMainEndpoint()
        {
            // The port is read before the host, but both are looked up on every call.
            string port = Environment.GetEnvironmentVariable("GCM_MCS_PORT");
            // A GCM_MCS_PORT that is not a decimal integer makes int.Parse throw (FormatException,
            // or OverflowException past the int range), so the call fails rather than falling back
            // to 5228.
            return new GUrl(Environment.GetEnvironmentVariable("GCM_MCS_HOSTNAME") ?? DefaultMCSHostname,
                            port == null ? DefaultMCSMainSecurePort : int.Parse(port));
        }
    }
}
