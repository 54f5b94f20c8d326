/*
 * Registers with GCM in two HTTP steps: a protobuf checkin that returns an Android ID and a
 * security token, then a form-encoded registration that exchanges those credentials for a token.
 * Register runs the steps in order because the registration needs the checkin's ID for its device
 * field and for the AidLogin header. Each step creates its own HttpClient and sends Connection:
 * close, and the cancellation token goes to every post and delay. Only the registration step
 * retries: up to six attempts, with one-second pauses between them.
 */
using Firebase.Cloud.Messaging.Exceptions;
using Google.Protobuf;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Firebase.Cloud.Messaging.Gcm
{
    internal class GcmRegister
    {
        /// <summary>
        /// One shared header value marks each checkin body as binary protobuf.
        /// </summary>
        private static readonly MediaTypeHeaderValue ProtobufContentType = new MediaTypeHeaderValue("application/x-protobuf");

        /// <summary>
        /// Both URLs come from the caller; every registerer here reads them from GServicesSettings.
        /// </summary>
        private readonly string checkinUrl;
        private readonly string registrationUrl;

        public GcmRegister(string checkinUrl, string registrationUrl)
        {
            this.checkinUrl = checkinUrl;
            this.registrationUrl = registrationUrl;
        }

        /// <summary>
        /// Builds an app ID from a fixed prefix and a new GUID, so each call gets a distinct
        /// X-subtype. It checks in with zero for both ID and token, so the request carries no
        /// earlier credentials, then registers with publicKey as the sender. The token, the checkin
        /// credentials and the app ID are returned together.
        /// </summary>
        public async Task<GcmRegistration> Register(string publicKey, CancellationToken cancellationToken)
        {
            string appId = "wp:receiver.push.com#" + Guid.NewGuid();
            CheckinData checkinData = await CheckIn(0, 0, cancellationToken);
            string token = await MakeRegisterRequest(checkinData, appId, publicKey, cancellationToken);
            

            return new GcmRegistration(token, checkinData.AndroidId, checkinData.SecurityToken, appId);
        }

        /// <summary>
        /// Sends one checkin that describes a Chrome browser on Windows on the stable channel, then
        /// parses the reply body as an AndroidCheckinResponse. This step does not retry. Network
        /// errors and protobuf parse errors reach the caller. Convert.ToInt64 throws
        /// OverflowException for an ID above long.MaxValue; for the zero passed by Register it
        /// gives 0.
        /// </summary>
        private async Task<CheckinData> CheckIn(ulong androidId, ulong securityToken, CancellationToken cancellationToken)
        {
            CheckinProto.AndroidCheckinRequest checkinRequest = new CheckinProto.AndroidCheckinRequest
            {
                UserSerialNumber = 0,
                Checkin = new CheckinProto.AndroidCheckinProto
                {
                    Type = CheckinProto.DeviceType.DeviceChromeBrowser,
                    ChromeBuild = new CheckinProto.ChromeBuildProto()
                    {
                        Platform = CheckinProto.ChromeBuildProto.Types.Platform.Win,
                        ChromeVersion = "88.0.4324.182",
                        Channel = CheckinProto.ChromeBuildProto.Types.Channel.Stable,
                    }
                },
                Version = 3,
                Id = Convert.ToInt64(androidId),
                SecurityToken = securityToken,
            };
            using (var client = new HttpClient())
            using (var memoryStream = new MemoryStream())
            {
                // Clearing first means only the headers set here go out; ConnectionClose adds
                // Connection: close to the request.
                client.DefaultRequestHeaders.Clear();
                client.DefaultRequestHeaders.ConnectionClose = true;
                checkinRequest.WriteTo(memoryStream);
                // The stream must be rewound after writing; otherwise StreamContent would read
                // from the end and post an empty body.
                memoryStream.Position = 0;

                using (var content = new StreamContent(memoryStream))
                {
                    content.Headers.ContentType = ProtobufContentType;

                    using (HttpResponseMessage response = await client.PostAsync(this.checkinUrl, content, cancellationToken))
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        byte[] responseBytes = await response.Content.ReadAsByteArrayAsync();
                        CheckinProto.AndroidCheckinResponse checkinResponse = CheckinProto.AndroidCheckinResponse.Parser.ParseFrom(responseBytes);
                        // Both values are taken from the reply, replacing the zeros that were
                        // sent.
                        return new CheckinData(checkinResponse.AndroidId, checkinResponse.SecurityToken);
                    }
                }
            }
        }

        /// <summary>
        /// Posts the app, X-subtype, device and sender form fields with an AidLogin header and
        /// returns the text after token= in a 200 reply. A 200 body that starts with Error, or that
        /// lacks the token= prefix, raises InvalidGcmTokenException. Any other status raises
        /// InvalidOperationException. The handler below catches both and retries.
        /// </summary>
        private async Task<string> MakeRegisterRequest(CheckinData checkinData, string appId, string publicKey, CancellationToken cancellationToken)
        {
            Dictionary<string, string> postData = new Dictionary<string, string>();
            postData.Add("app", "org.chromium.linux");
            postData.Add("X-subtype", appId);
            // The Android ID is sent as a decimal string.
            postData.Add("device", checkinData.AndroidId.ToString());
            // FcmRegister, FcmSubscribe and WebPushApiRegister all pass the sender as URL-safe
            // base64 without padding.
            postData.Add("sender", publicKey);

            // Set only from a token= reply. The loop is left only through that break or through an
            // exception, so the value is returned only after the break.
            string token = String.Empty;
            // The counter starts at 0 and the limit is 5, so there are at most six attempts, with
            // the counter running from 0 to 5.
            int maxNumRetries = 5;
            int numRetries = 0;
            using (var client = new HttpClient())
            {
                
                while (numRetries <= maxNumRetries)
                {


                    // A new form content is built on every attempt because the previous one is
                    // disposed at the end of its using block.
                    using (FormUrlEncodedContent content = new FormUrlEncodedContent(postData))
                    {
                        // Headers are cleared and set again on each pass; otherwise
                        // TryAddWithoutValidation would add a second Authorization value on a
                        // retry.
                        client.DefaultRequestHeaders.Clear();
                        client.DefaultRequestHeaders.ExpectContinue = false;
                        // Example: ID 12 and token 34 produce the header value AidLogin 12:34.
                        client.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", String.Format("AidLogin {0}:{1}", checkinData.AndroidId, checkinData.SecurityToken));
                        client.DefaultRequestHeaders.ConnectionClose = true;

                        try
                        {
                            using (HttpResponseMessage response = await client.PostAsync(this.registrationUrl, content, cancellationToken))
                            {
                                cancellationToken.ThrowIfCancellationRequested();

                                // Only a 200 reply is read; any other status falls through to the
                                // exception below.
                                if (response.StatusCode == System.Net.HttpStatusCode.OK)
                                {
                                    using (Stream responseStream = await response.Content.ReadAsStreamAsync())
                                    using (StreamReader reader = new StreamReader(responseStream, Encoding.UTF8))
                                    {
                                        var resultText = reader.ReadToEnd();
                                        // Example: token=abc splits into token and abc, while
                                        // Error=X yields Error as the first part.
                                        var values = resultText.Split('=');
                                        if (values[0] == "Error")
                                            throw new InvalidGcmTokenException("Invalid GCM token!");
                                        else if (resultText.StartsWith("token="))
                                        {
                                            // values[1] is the text after the first equals sign,
                                            // up to any second one. The break then leaves the
                                            // while loop with the token set.
                                            token = values[1];
                                            break;
                                        }
                                        else
                                        {
                                            throw new InvalidGcmTokenException("Invalid GCM token!");
                                        }
                                    }
                                    
                                }

                                // Reached only for a status other than 200, because the 200 path
                                // always breaks or throws before this point.
                                throw new InvalidOperationException("Cannot register to GCM");
                            }
                        }
                        catch (Exception e) when (!(e is OperationCanceledException && cancellationToken.IsCancellationRequested))
                        {
                            // Every failure but the caller's cancellation is retried until the
                            // limit, including an error reply. After that, the last exception is
                            // wrapped as the inner exception.
                            if (numRetries >= maxNumRetries)
                            {
                                throw new InvalidOperationException("Cannot register to GCM", e);
                            }
                            else
                                await Task.Delay(1000, cancellationToken); //wait 1 sec and try again
                        }
                    }

                    // Runs only after a failed attempt that was not rethrown; a successful attempt
                    // has already broken out of the loop.
                    numRetries++; //next loop step
                }
            }

            return token;
        }
    }
}
