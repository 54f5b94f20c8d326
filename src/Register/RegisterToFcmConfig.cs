/*
 * Holds the API key, app ID and project ID that FcmRegister passes to the installation and
 * registration calls. The constructor throws ArgumentNullException for any null argument, so every
 * property is non-null after construction. Empty strings are accepted.
 */
using System;

namespace Firebase.Cloud.Messaging.Register
{
    public class RegisterToFcmConfig
    {
        public RegisterToFcmConfig(string apiKey, string appId, string projectId)
        {
            this.ApiKey = apiKey ?? throw new ArgumentNullException(nameof(apiKey));
            this.AppID = appId ?? throw new ArgumentNullException(nameof(appId));
            this.ProjectID = projectId ?? throw new ArgumentNullException(nameof(projectId));
        }

        public string ApiKey
        {
            get;
        }

        public string AppID
        {
            get;
        }

        public string ProjectID
        {
            get;
        }
    }
}
