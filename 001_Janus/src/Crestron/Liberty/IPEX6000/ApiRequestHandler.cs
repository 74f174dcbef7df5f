/*
 * Answers HTTP requests under the CWS path plus "/api", replying to GET commands with JSON built
 * from the Arranger's receiver list, matrix settings and video settings, and applying video
 * settings passed as query parameters. The constructor builds the prefix. ProcessRequest strips
 * that prefix, takes the last path segment as the command, and dispatches first on HTTP method and
 * then on command. A POST with a known body length is read and logged, then answered 404, and
 * other methods get 501.
 */
using Crestron.SimplSharp.WebScripting;
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Crestron.SimplSharp.Net.Http;

namespace Janus
{
  namespace Crestron
  {
    namespace Liberty
    {
      namespace IPEX6000 
      {
        class ApiRequestHandler : IHttpCwsHandler
        {
          Debug.Debug DBG;
          const string API_PATH = "api";
          /// <summary>
          /// Full prefix (cwsPath + "/api") that trimRequestPath removes from each incoming path.
          /// </summary>
          private string _cwsPath = String.Empty;
          /// <summary>
          /// Shared Arranger whose fields are serialized into replies and whose Set methods apply
          /// settings.
          /// </summary>
          private Arranger _arranger;

          public ApiRequestHandler(Debug.Debug dbg, string cwsPath, Arranger arranger)
          {
            DBG = dbg;
            // For example, a cwsPath of "/cws/janus" gives "/cws/janus/api".
            _cwsPath = String.Format("{0}/{1}", cwsPath, API_PATH);
            _arranger = arranger;
          }

          public void ProcessRequest(HttpCwsContext context)
          {
            string method = context.Request.HttpMethod;
            // For "/cws/janus/api/rx_settings/" the trimmed path is "rx_settings". A path that is
            // only the prefix trims to "", and splitting that gives a single empty segment.
            string[] fullPath = this.trimRequestPath(context.Request.Path).Split(new char[] {'/'});

            // Only the final segment is matched, so any extra segments before it, such as
            // "x/rx_settings", reach the same command.
            string requestPath = fullPath.Last();

            // Empty here means the request named only the API root.
            if (String.IsNullOrEmpty(requestPath))
            {
                context.Response.StatusCode = 404;
                context.Response.Write("Unrecognised Command", true);
                return;
            }

            switch(method)
            {
              case "GET":
                DBG.d(String.Format("ApiRequestHandler - Received GET {0}", requestPath));
                switch (requestPath)
                {
                  case "rx_device_list":
                  {
                    context.Response.StatusCode = 200;
                    context.Response.ContentType = "application/json";
                    // Serializes whatever receiver state the Arranger holds at the moment of the
                    // request.
                    string rxDevicesJson = JsonConvert.SerializeObject(_arranger._rxDevices);
                    context.Response.Write(rxDevicesJson, true);
                    break;
                  }
                  case "rx_settings":
                  {
                    context.Response.StatusCode = 200;
                    context.Response.ContentType = "application/json";
                    string settingsJson = JsonConvert.SerializeObject(_arranger._matrixSettings);
                    context.Response.Write(settingsJson, true);
                    break;
                  }
                  case "video_settings":
                  {
                    context.Response.StatusCode = 200;
                    context.Response.ContentType = "application/json";
                    string settingsJson = JsonConvert.SerializeObject(_arranger._videoSettings);
                    context.Response.Write(settingsJson, true);
                    break;
                  }
                  // Settings are changed through a GET with query parameters: id and hdmimode
                  // always, videomode to choose the branch, and format and aspect only where that
                  // branch needs them.
                  case "set_video_settings":
                  {
                    try
                    {
                      DBG.d(context.Request.Url.Query);
                      // Url.Query keeps its leading "?", which is stripped before parsing.
                      QueryString queryParam = new QueryString(context.Request.Url.Query.Replace("?",""));

                      DBG.i(context.Request.Url.Query.Replace("?",""));
                      // A non-numeric id throws FormatException and a value over 65535 throws
                      // OverflowException, and both land in the catch below as a 400.
                      ushort id = Convert.ToUInt16(queryParam["id"]);

                      // determine which video mode being selected
                      if(queryParam["videomode"] == _arranger.VIDEO_MODE_FAST)
                      {
                        // Fast mode is the only mode that reads both format and aspect.
                        ushort videoFormat = Convert.ToUInt16(queryParam["format"]);
                        ushort aspect = Convert.ToUInt16(queryParam["aspect"]);

                        _arranger.SetFastConfig(aspect, videoFormat, id);
                      }
                      else if(queryParam["videomode"] == _arranger.VIDEO_MODE_SYNC_SCALE)
                      {
                        ushort videoFormat = Convert.ToUInt16(queryParam["format"]);

                        _arranger.SetSyncScaleConfig(videoFormat, id);
                      }
                      else if(queryParam["videomode"] == _arranger.VIDEO_MODE_SYNC)
                      {
                        // Sync mode takes no format or aspect, only the receiver id.
                        _arranger.SetSyncConfig(id);
                      }
                      // The HDMI mode is applied whatever videomode was given, including one that
                      // matched none of the branches above.
                      ushort hdmiOption = Convert.ToUInt16(queryParam["hdmimode"]);

                      _arranger.SetHdmiConfig(hdmiOption, id);

                      context.Response.StatusCode = 200;
                      context.Response.ContentType = "application/json";
                      // The reply is the matrix settings after the change, not the video settings.
                      string settingsJson = JsonConvert.SerializeObject(_arranger._matrixSettings);
                      context.Response.Write(settingsJson, true);
                    }
                    catch (Exception)
                    {
                      // A value that is not a number, or not one of the offered choices, is refused.
                      context.Response.StatusCode = 400;
                      context.Response.Write("Invalid Parameter", true);
                    }

                      break;
                  }
                  default:
                  {
                    context.Response.StatusCode = 404;
                    context.Response.Write("Unrecognised Command", true);
                    break;
                  }
                }
                break;

              case "POST":

                // A negative ContentLength means no body length was given, so nothing is read.
                if (context.Request.ContentLength < 0)
                {
                  DBG.d(String.Format("ApiRequestHandler - POST {0} failed - no data", requestPath));
                  context.Response.StatusCode = 400;
                  context.Response.Write("Request Body Missing", true);
                  return;
                }

                // The buffer is sized from the declared length, so a zero length yields an empty
                // body string.
                byte[] bodyBytes = new byte[context.Request.ContentLength];
                context.Request.InputStream.Read(bodyBytes, 0, context.Request.ContentLength);
                string body = Encoding.UTF8.GetString(bodyBytes, 0, bodyBytes.Length);

                DBG.d(String.Format("ApiRequestHandler - Received POST {0}, content={1}", requestPath, body));
                // No POST command is handled yet, so each one that gets this far is logged and
                // refused.
                context.Response.StatusCode = 404;
                context.Response.Write("Unrecognised Command", true);
                break;

              default:
                // 501 marks any method other than GET or POST.
                context.Response.StatusCode = 501;
                context.Response.Write(String.Format("{0} method not implemented!", method), true);
                break;
            }
          }

          private string trimRequestPath(string input)
          {
            // Removes the first occurrence of the prefix wherever it sits, then trims slashes from
            // both ends. If the prefix is absent, only the slashes go.
            int idx = input.IndexOf(_cwsPath);
            string output = (idx < 0) ? input : input.Remove(idx, _cwsPath.Length);
            output = output.Trim(new char[]{'/'});
            return output;
          }
        }
      }
    }
  }
}
