/*
 * Answers HTTP requests that arrive under the CWS "api" sub-path by taking the last path segment
 * as the endpoint and branching on HTTP method and then on that endpoint. GET endpoints serialize
 * the shared Arranger's receiver list, matrix settings or video settings to JSON. The
 * set_video_settings endpoint reads query parameters, calls the matching Arranger setters and
 * replies with the updated matrix settings. POST reads and logs the request body before matching
 * the endpoint, and any other method gets 501.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.SimplSharp.WebScripting;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Text;

namespace Janus.Crestron.Liberty.IPEX_Series
{
	class ApiRequestHandler : IHttpCwsHandler
	{
		private const string API_PATH = "api";

		Debug.Debug DBG;
		private Arranger _arranger;

		string _cwsPath = string.Empty;

		public ApiRequestHandler(Debug.Debug dbg, string cwsPath, Arranger arranger)
		{
			DBG = dbg;
			// Holds the prefix that trimRequestPath strips from request paths: a cwsPath of
			// "janus" gives "janus/api".
			_cwsPath = string.Format("{0}/{1}",cwsPath,API_PATH);
			_arranger = arranger;
		}
		
		public void ProcessRequest(HttpCwsContext context)
		{
			var reqMethod = context.Request.HttpMethod;
			// A path of "/janus/api/rx_settings" trims to "rx_settings", and Last() picks the
			// final segment, so "/janus/api/x/video_settings" also resolves to "video_settings".
			var endpoint = trimRequestPath(context.Request.Path).Split('/').Last();

			// Only reached when the trimmed path is empty, such as a request for the api root
			// itself.
			if (string.IsNullOrEmpty(endpoint))
			{
				context.Response.StatusCode = 404;
				context.Response.Write("Unrecognised Command", true);
				return;
			}

			switch (reqMethod)
			{
				case "GET":
					DBG.d(string.Format("ApiRequestHandler - Received GET {0}",endpoint));
					switch (endpoint)
					{
						case "rx_device_list":
							context.Response.StatusCode = 200;
							context.Response.ContentType = "application/json";
							string jsonDeviceList = JsonConvert.SerializeObject(_arranger._rxDevices);
							context.Response.Write(jsonDeviceList, true);
							return;
						case "rx_settings":
						{
							context.Response.StatusCode = 200;
							context.Response.ContentType = "application/json";
							string jsonSettings = JsonConvert.SerializeObject(_arranger._matrixSettings);
							context.Response.Write(jsonSettings, true);
							return;
						}
						case "video_settings":
							context.Response.StatusCode = 200;
							context.Response.ContentType = "application/json";
							if (_arranger.VideoSettings != null)
							{
								string json = JsonConvert.SerializeObject(_arranger.VideoSettings);
								context.Response.Write(json, true);
								return;
							}
							else
							{
								context.Response.StatusCode = 404;
								context.Response.Write("No Video Settings", true);
								return;
							}
						case "set_video_settings":
						{
							try
							{
								//?id=25&videomode=fast&format=4&aspect=2
								DBG.d(context.Request.Url.Query);
								// The leading '?' is removed before the query text is handed to
								// QueryString.
								var query = new global::Crestron.SimplSharp.Net.Http.QueryString(context.Request.Url.Query.Replace("?", ""));
								DBG.i(context.Request.Url.Query.Replace("?", ""));
								// A non-numeric id or one above 65535 makes Convert throw, and the
								// outer catch answers 400.
								ushort id = Convert.ToUInt16(query["id"]);
								// Exactly one mode branch runs: "fast" also needs format and
								// aspect, "sync_scale" needs format, "sync" needs nothing more,
								// and resolution is read only when videomode matches none of
								// these.
								if (query["videomode"] == "fast")
								{
									ushort format = Convert.ToUInt16(query["format"]);
									ushort aspect = Convert.ToUInt16(query["aspect"]);
									_arranger.SetFastConfig(aspect, format, id);
								}
								else if (query["videomode"] == "sync_scale")
								{
									ushort format = Convert.ToUInt16(query["format"]);
									_arranger.SetSyncScaleConfig(format, id);
								}
								else if (query["videomode"] == "sync")
								{
									_arranger.SetSyncConfig(id);
								}
								else if (query["resolution"] != null)
								{
									try
									{
										ushort resID = Convert.ToUInt16(query["resolution"]);
										_arranger.SetResolutionConfig(resID, id);

									}
									catch (Exception e)
									{
										DBG.e(string.Format("Set Resolution Error : {0}", e.ToString()));
										// The rethrow sends the error on to the outer catch, so a
										// bad resolution still ends as a 400 response after being
										// logged here.
										throw;
									}
								}

								// hdmimode is applied on its own, after whichever video mode
								// branch ran, so a request may carry both.
								if (query["hdmimode"] != null)
								{
									ushort hdmimode = Convert.ToUInt16(query["hdmimode"]);
									_arranger.SetHdmiConfig(hdmimode, id);
								}
							

								context.Response.StatusCode = 200;
								context.Response.ContentType = "application/json";
								// The reply is the whole matrix settings object, not
								// VideoSettings, so the client sees every receiver's state after
								// the change.
								string jsonSettings = JsonConvert.SerializeObject(_arranger._matrixSettings);
								context.Response.Write(jsonSettings, true);
								return;
							}
							catch (Exception)
							{
								// A value that is not a number, or not one of the offered choices, is refused.
								context.Response.StatusCode = 400;
								context.Response.Write("Invalid Parameter", true);
								return;
							}
						}
						default:
							context.Response.StatusCode = 404;
							context.Response.Write("Unrecognised Command", true);
							return;
					}
				case "POST":
					// A negative ContentLength means the body length is unknown, and such requests
					// are refused before any buffer is allocated.
					if (context.Request.ContentLength < 0)
					{
						DBG.d(string.Format("ApiRequestHandler - POST {0} failed - no data", endpoint));
						context.Response.StatusCode = 400;
						context.Response.Write("Request Body Missing", true);
						return;
					}
					byte[] buffer = new byte[context.Request.ContentLength];
					context.Request.InputStream.Read(buffer, 0, context.Request.ContentLength);
					string requestBody = System.Text.Encoding.UTF8.GetString(buffer, 0, buffer.Length);
					
					DBG.d(string.Format("ApiRequestHandler - Received POST {0}, content={1}",endpoint,requestBody));

					switch (endpoint)
					{
						default:
							context.Response.StatusCode = 404;
							context.Response.Write("Unrecognised Command", true);
							return;
					}
					
				default:
					// Any method other than GET or POST is answered with 501 and the method's
					// name, such as "PUT method not implemented!".
					context.Response.StatusCode = 501;
					context.Response.Write(string.Format("{0} method not implemented!",reqMethod), true);
					return;
			}
		}


		/// <summary>
		/// Trims off the CWS Path to give the sub-folder request path
		/// </summary>
		/// <param name="input"></param>
		/// <returns></returns>
		private string trimRequestPath(string input)
		{
			// Only the first occurrence of the prefix is removed; when it is absent the path is
			// kept and only its outer slashes are trimmed, so "/janus/api/rx_settings/" becomes
			// "rx_settings".
			int loc = input.IndexOf(_cwsPath);
			string output = loc < 0 ? input : input.Remove(loc, _cwsPath.Length);
			output = output.Trim('/');
			return output;
		}
		
	}
}
