/*
 * Adapts the platform's HttpsClient to the ICrestronClient, ICrestronClientRequest and
 * ICrestronClientResponse wrappers, so that requests made through CreateRequest can run over
 * HTTPS. One CrestronClientHTTPS is built per HTTPSClient and handed to every HTTPCrestronRequest
 * together with this instance's Debug printer and credentials, so client settings carry across
 * requests. A request object comes from NewRequest, is filled in through its setters, and goes
 * back through Dispatch, which returns a wrapped response. When a dispatch throws, the underlying
 * HttpsClient is rebuilt with the old settings before the exception is passed on, so later
 * requests get a fresh client.
 */
using System;
using System.Collections.Generic;
using Janus.Debug;

using Crestron.SimplSharp.Net.Https;               	// For HttpsClient
using Crestron.SimplSharp.Net.Http;
using HttpsRequestType = Crestron.SimplSharp.Net.Https.RequestType;

namespace Janus.Comms
{
    public class HTTPSClient : HTTPClientBase
    {
        /// <summary>
        /// Shared by every request this instance creates, so settings written to it apply to all
        /// later dispatches.
        /// </summary>
        ICrestronClient _client;

        public HTTPSClient()
        {
            _client = new CrestronClientHTTPS();
        }

        protected override HTTPCommsRequest CreateRequest(HTTPReq request)
        {
            return new HTTPCrestronRequest(new PrintDebug(this.Debug), Username, Password, _client, request);
        }

        protected class CrestronClientHTTPS: ICrestronClient
        {
            /// <summary>
            /// Replaced inside Dispatch after a failure, so every member reads whichever instance
            /// is current.
            /// </summary>
            HttpsClient _client;

            public CrestronClientHTTPS()
            {
                _client = new HttpsClient();
            }

            public string UserName
            {
                set
                {
                    // A null is written only when the client already holds a name, so an existing
                    // name can be cleared but an unset one is left alone; for example, null on a
                    // fresh client is skipped.
                    if(value != null || _client.UserName != null)
                        _client.UserName = value;
                }
            }

            public string Password
            {
                set
                {
                    if(value != null || _client.Password != null)
                        _client.Password = value;
                }
            }

            public string UserAgent
            {
                set { _client.UserAgent = value;}
            }

            public bool KeepAlive
            {
                set { _client.KeepAlive = value;}
            }

            public string Accept
            {
                set { _client.Accept = value;}
            }

            public int Timeout
            {
                set { _client.Timeout = value;}
            }

            public bool TimeoutEnabled
            {
                set { _client.TimeoutEnabled = value;}
            }

            public ICrestronClientRequest NewRequest()
            {
                return new CrestronClientRequestHTTPS();
            }

            public ICrestronClientResponse Dispatch(ICrestronClientRequest request)
            {
                try
                {
                    // The cast needs a request made by NewRequest of this class; any other
                    // implementation throws inside the try and so also rebuilds the client.
                    return new CrestronClientResponseHTTPS(_client.Dispatch(((CrestronClientRequestHTTPS)request).Request));
                }
                catch (Exception ex)
                {
                    Janus.Debug.Debug.LogException(ex);

                    // re-initialise the client as the exception we raise means it is no longer usable
                    var newClient = new HttpsClient();

                    // Credentials are copied only when set, matching the null rule of the UserName
                    // and Password setters.
                    if (_client.UserName != null)
                        newClient.UserName = _client.UserName;
                    if (_client.Password != null)
                        newClient.Password = _client.Password;
                    // All other settings, host and peer verification included, are copied so the
                    // new client behaves like the old one.
                    newClient.UserAgent = _client.UserAgent;
                    newClient.KeepAlive = _client.KeepAlive;
                    newClient.Accept = _client.Accept;
                    newClient.Timeout = _client.Timeout;
                    newClient.TimeoutEnabled = _client.TimeoutEnabled;
                    newClient.HostVerification = _client.HostVerification;
                    newClient.PeerVerification = _client.PeerVerification;

                    _client = newClient;

                    // Overwrite exception if Crestron exception to adjust response (to allow for receiving without status code)
                    if (ex is HttpsException)
                    {
                        var httpsException = ex as HttpsException;
                        // A HttpsException without a Response gives a null wrapper, so the new
                        // exception then carries no response at all.
                        CrestronClientResponseHTTPS errorResponse = (httpsException.Response == null) ? null : new CrestronClientResponseHTTPS(httpsException.Response);
                        ex = new HTTPCrestronException(errorResponse, httpsException);
                    }

                    // The client has already been swapped by now, so whoever catches this can
                    // retry on the new instance.
                    throw ex;
                }
            }

        }

        protected class CrestronClientRequestHTTPS: ICrestronClientRequest
        {
            /// <summary>
            /// A new underlying request per wrapper, so each NewRequest call starts empty.
            /// </summary>
            public readonly HttpsClientRequest Request = new HttpsClientRequest();

            public UrlParser Url
            {
                get { return Request.Url; }
                set { Request.Url = value; }
            }

            public string RequestType
            {
                set
                {
                    // The match is exact and case-sensitive: "post", "PATCH" or null all fall
                    // through to Get.
                    if (value == "POST")
                        Request.RequestType = HttpsRequestType.Post;
                    else if (value == "PUT")
                        Request.RequestType = HttpsRequestType.Put;
                    else if (value == "DELETE")
                        Request.RequestType = HttpsRequestType.Delete;
                    else
                        Request.RequestType = HttpsRequestType.Get;
                }
            }

            public byte[] ContentBytes
            {
                set { Request.ContentBytes = value;}
            }

            public string ContentString
            {
                set { Request.ContentString = value; }
            }

            public string ContentType
            {
                set { Request.Header.ContentType = value;}
            }

            public void SetHeaderValue(string key, string value)
            {
                Request.Header.SetHeaderValue(key, value);
            }
        }
    
        protected class CrestronClientResponseHTTPS: ICrestronClientResponse
        {
            HttpsClientResponse _response;

            public CrestronClientResponseHTTPS(HttpsClientResponse response)
            {
                _response = response;
            }

            public int Code { get { return _response.Code; } }
            public string FirstHeader { get { return _response.Header.FirstHeader; } }
            public byte[] ContentBytes { get { return _response.ContentBytes; } }
            public string ContentString { get { return _response.ContentString; } }

            public void GetHeaders(Dictionary<string, string> outHeaders)
            {
                // Headers with the same name keep the last value, and keys already in outHeaders
                // are overwritten, not removed.
                foreach (var header in _response.Header)
                    outHeaders[header.Name] = header.Value;
            }
        }
    }


}
