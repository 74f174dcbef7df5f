/*
 * Serves static web files for GET requests under the CWS path plus "/webview", reading them from a
 * folder under /user/Data/UsedThirdPartyDrivers chosen by DriverPath. ProcessRequest strips the
 * prefix, answers 503 until DriverPath is set, and answers 404 for paths with dot-only segments.
 * The bare root is redirected to index.html, and any other path gets a Content-Type chosen by its
 * file extension before the file is written. Unknown extensions get 404 and non-GET methods 501.
 */
using Crestron.SimplSharp.WebScripting;
using System;
using System.IO;

namespace Janus
{
  namespace Crestron
  {
    namespace Liberty
    {
      namespace IPEX6000
      {
        class WebviewRequestHandler : IHttpCwsHandler
        {
          Debug.Debug DBG;
          const string API_PATH = "webview";
          private string _cwsPath = String.Empty;
          /// <summary>
          /// Folder name under the drivers directory. While it is empty every GET is answered 503.
          /// </summary>
          private string _driverPath = String.Empty;
          public string DriverPath
          {
            get
            {
              return _driverPath;
            }
            set
            {
              _driverPath = value;
            }
          }

          public WebviewRequestHandler(Debug.Debug dbg, string cwsPath)
          {
            DBG = dbg;
            // For example, a cwsPath of "/cws/janus" gives "/cws/janus/webview".
            _cwsPath = String.Format("{0}/{1}", cwsPath, API_PATH);
          }

          public void ProcessRequest(HttpCwsContext context)
          {
            string method = context.Request.HttpMethod;

            switch(method)
            {
              case "GET":
                // For "/cws/janus/webview/css/app.css" this yields "css/app.css".
                string requestPath = this.trimRequestPath (context.Request.Path);
                // Built before any check so the log lines below can show it. With DriverPath "drv"
                // and the request above, it gives
                // "/user/Data/UsedThirdPartyDrivers/drv/webview/css/app.css".
                string fileDirectory = String.Format("/user/Data/UsedThirdPartyDrivers/{0}/{1}/{2}", _driverPath, API_PATH, requestPath);
                DBG.i(String.Format("path : {0}", requestPath));
                DBG.i(String.Format("File Directory : {0}", fileDirectory));

                if (String.IsNullOrEmpty(_driverPath))
                {
                  DBG.i(String.Format("WebviewRequestHandler - page not found, requestPath = {0}, fileDirectory = {1}", context.Request.Path, fileDirectory));
                  context.Response.StatusCode = 503;
                  context.Response.Write("Page Unavailable", true);
                  return;
                }

                // Refuses paths with segments such as ".." before the path is used to read a file.
                if (!isWithinWebviewFolder(requestPath))
                {
                  DBG.i(String.Format("WebviewRequestHandler - page not found, path = {0}, requestPath = {1}", requestPath, context.Request.Path));
                  context.Response.StatusCode = 404;
                  context.Response.Write("Page Not Found", true);
                  return;
                }

                // An empty path means the webview root itself.
                if (String.IsNullOrEmpty(requestPath))
                {
                    DBG.d("WebviewRequestHandler - Redirecting to index.html");
                    // Appends "/index.html" to the full request URL. 308 tells the client to
                    // repeat the same method at the new address.
                    string redirectURL = String.Format("{0}/index.html", context.Request.Url);
                    context.Response.StatusCode = 308;
                    context.Response.Redirect(redirectURL);
                }
                else if (requestPath.EndsWith(".html"))
                {
                  context.Response.StatusCode = 200;
                  context.Response.Headers.Add("Content-Type","text/html");
                  context.Response.WriteFile(fileDirectory, true);
                }
                else if (requestPath.EndsWith(".json"))
                {
                  context.Response.StatusCode = 200;
                  context.Response.Headers.Add("Content-Type","application/json");
                  context.Response.WriteFile(fileDirectory, true);
                }
                else if (requestPath.EndsWith(".js") || requestPath.EndsWith(".js.map"))
                {
                  context.Response.StatusCode = 200;
                  context.Response.Headers.Add("Content-Type","text/javascript");
                  context.Response.WriteFile(fileDirectory, true);
                }
                else if (requestPath.EndsWith(".css") || requestPath.EndsWith(".css.map"))
                {
                  context.Response.StatusCode = 200;
                  context.Response.Headers.Add("Content-Type","text/css");
                  context.Response.WriteFile(fileDirectory, true);
                }
                else if (requestPath.EndsWith(".png"))
                {
                  context.Response.StatusCode = 200;
                  context.Response.Headers.Add("Content-Type","image/png");
                  context.Response.WriteFile(fileDirectory, true);
                }
                else if (requestPath.EndsWith(".jpg"))
                {
                  context.Response.StatusCode = 200;
                  context.Response.Headers.Add("Content-Type","image/jpeg");
                  context.Response.WriteFile(fileDirectory, true);
                }
                else if (requestPath.EndsWith(".svg"))
                {
                  context.Response.StatusCode = 200;
                  context.Response.Headers.Add("Content-Type","image/svg+xml");
                  context.Response.WriteFile(fileDirectory, true);
                }
                else if (requestPath.EndsWith(".ttf") || requestPath.EndsWith(".woff") || requestPath.EndsWith(".woff2") || requestPath.EndsWith(".otf"))
                {
                  context.Response.StatusCode = 200;
                  // The subtype is the text after the last dot, so "fonts/a.woff2" gets
                  // "font/woff2".
                  context.Response.Headers.Add("Content-Type","font/" + requestPath.Substring(requestPath.LastIndexOf('.') + 1));
                  context.Response.WriteFile(fileDirectory, true);
                }
                else
                {
                  // Any extension not listed above is not served.
                  DBG.i(String.Format("WebviewRequestHandler - page not found, path = {0}, requestPath = {1}, fileDirectory = {2}", requestPath, context.Request.Path, fileDirectory));
                  context.Response.StatusCode = 404;
                  context.Response.Write("Page Not Found", true);
                }
                break;

              default:
                context.Response.StatusCode = 501;
                context.Response.Write(String.Format("{0} method not implemented!", method), true);
                break;
            }
          }

          /// <summary>
          /// Splits on both '/' and '\\' and trims whitespace from each segment. A segment of two
          /// or more characters that is all dots, such as "..", " .. " or "...", fails the check. A
          /// single "." and empty segments pass. For example, "img/../x.png" returns false and
          /// "img/./x.png" returns true.
          /// </summary>
          private static bool isWithinWebviewFolder(string path)
          {
            foreach (string segment in path.Split(new char[] {'/', '\\'}))
            {
              string s = segment.Trim();
              if (s.Length >= 2 && s.Trim(new char[] {'.'}).Length == 0)
              {
                return false;
              }
            }
            return true;
          }

          private string trimRequestPath(string input)
          {
            DBG.i(String.Format("trimRequestPath input : {0}", input));
            DBG.i(String.Format("trimRequestPath _cwsPath : {0}", _cwsPath));
            // Same trimming as the API handler: the first occurrence of the prefix is removed,
            // then slashes are trimmed from both ends.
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
