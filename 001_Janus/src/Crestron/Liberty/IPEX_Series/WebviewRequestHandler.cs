/*
 * Serves static web files from a webview folder under DriverPath for requests arriving on a
 * web-scripting route. The constructor fixes the route prefix as cwsPath plus "/webview". Each GET
 * removes that prefix from the request path, joins the rest to DriverPath/webview, and writes the
 * file back with a Content-Type chosen by its extension. Every GET gets 503 until DriverPath is
 * set, an empty remainder is redirected to index.html, and any other method gets 501.
 */
using System;
using Crestron.SimplSharp.CrestronIO;
using Crestron.SimplSharp.WebScripting;

namespace Janus.Crestron.Liberty.IPEX_Series
{
    class WebviewRequestHandler : IHttpCwsHandler
    {
        private const string API_PATH = "webview";
        private Debug.Debug DBG;

        /// <summary>
        /// Holds the full prefix with /webview appended, not the cwsPath passed in.
        /// </summary>
        private string _cwsPath = String.Empty;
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

            _cwsPath = string.Format("{0}/{1}", cwsPath, API_PATH);
        }

        public void ProcessRequest(HttpCwsContext context)
        {
            var method = context.Request.HttpMethod;
            switch (method) {
                case "GET":
                    string path = trimRequestPath(context.Request.Path);
                    // With DriverPath "/user/drv" and path "css/app.css", this is
                    // "/user/drv/webview/css/app.css". It is built before the DriverPath check so
                    // it can be logged.
                    string fileDirectory = string.Format("{0}/{1}/{2}", _driverPath, API_PATH, path);
                    DBG.i(String.Format("path : {0}", path));
                    DBG.i(String.Format("File Directory : {0}", fileDirectory));

                    // Checked before path, so a missing DriverPath answers 503 even for the bare
                    // route.
                    if (string.IsNullOrEmpty(_driverPath)) {
                        DBG.i(String.Format("WebviewRequestHandler - page not found, requestPath = {0}, fileDirectory = {1}", context.Request.Path, fileDirectory));
                        
                        context.Response.StatusCode = 503;
                        context.Response.Write("Page Unavailable", true);
                        return;
                    }

                    if (string.IsNullOrEmpty(path)) {
                        DBG.d("WebviewRequestHandler - Redirecting to index.html");
                        string redirect = string.Format("{0}/index.html", context.Request.Url);

                        // 308 is a permanent redirect that keeps the method, so the browser
                        // repeats the GET on the request URL with /index.html appended, which the
                        // file branches can serve.
                        context.Response.StatusCode = 308;
                        context.Response.Redirect(redirect);
                        return;
                    }

                    // hasParentSegment runs before File.Exists, so a path holding a dots-only
                    // segment is refused without touching the file system.
                    if (hasParentSegment(path) || !File.Exists(fileDirectory)) {
                        DBG.i(String.Format("WebviewRequestHandler - page not found, path = {0}, requestPath = {1}, fileDirectory = {2}", path, context.Request.Path, fileDirectory));

                        context.Response.StatusCode = 404;
                        context.Response.Write("Page Not Found", true);
                        return;
                    }

                    // Extensions are compared case-sensitively, so "INDEX.HTML" falls through to
                    // the final 404.
                    if (path.EndsWith(".html")) 
                    {
                        context.Response.StatusCode = 200;
                        context.Response.Headers.Add("Content-Type", "text/html");
                        context.Response.WriteFile(fileDirectory, true);
                        return;
                    }

                    if (path.EndsWith(".json"))
                    {
                        context.Response.StatusCode = 200;
                        context.Response.Headers.Add("Content-Type", "application/json");
                        context.Response.WriteFile(fileDirectory, true);
                        return;
                    }

                    // Source maps are sent with the same type as the file they describe.
                    if (path.EndsWith(".js") || path.EndsWith(".js.map"))
                    {
                        context.Response.StatusCode = 200;
                        context.Response.Headers.Add("Content-Type", "text/javascript");
                        context.Response.WriteFile(fileDirectory, true);
                        return;
                    }

                    if (path.EndsWith(".css") || path.EndsWith(".css.map"))
                    {
                        context.Response.StatusCode = 200;
                        context.Response.Headers.Add("Content-Type", "text/css");
                        context.Response.WriteFile(fileDirectory, true);
                        return;
                    }

                    if (path.EndsWith(".png"))
                    {
                        context.Response.StatusCode = 200;
                        context.Response.Headers.Add("Content-Type", "image/png");
                        context.Response.WriteFile(fileDirectory, true);
                        return;
                    }

                    if (path.EndsWith(".jpg"))
                    {
                        context.Response.StatusCode = 200;
                        context.Response.Headers.Add("Content-Type", "image/jpeg");
                        context.Response.WriteFile(fileDirectory, true);
                        return;
                    }

                    if (path.EndsWith(".svg"))
                    {
                        context.Response.StatusCode = 200;
                        context.Response.Headers.Add("Content-Type", "image/svg+xml");
                        context.Response.WriteFile(fileDirectory, true);
                        return;
                    }

                    // Font files are sent with the font type of their extension, e.g. font/woff2.
                    if (path.EndsWith(".ttf") || path.EndsWith(".woff") || path.EndsWith(".woff2") || path.EndsWith(".otf"))
                    {
                        context.Response.StatusCode = 200;
                        context.Response.Headers.Add("Content-Type", "font/" + path.Substring(path.LastIndexOf('.') + 1));
                        context.Response.WriteFile(fileDirectory, true);
                        return;
                    }

                    // A file that exists but has an extension not listed above is still answered
                    // with 404.
                    DBG.i(String.Format("WebviewRequestHandler - page not found, path = {0}, requestPath = {1}, fileDirectory = {2}", path, context.Request.Path, fileDirectory));
                    context.Response.StatusCode = 404;
                    context.Response.Write("Page Not Found", true);
                    return;
            }

            // Only methods other than GET reach this point, because every GET branch returns.
            context.Response.StatusCode = 501;
            context.Response.Write(string.Format("{0} method not implemented!", method), true);
        }

        private static bool hasParentSegment(string path)
        {
            // Splitting on both slash kinds also catches backslash separators. After trimming
            // spaces, a segment of two or more characters made only of dots counts. So "a/../b"
            // and "a/ .. /b" are refused, while "a/.b", "a/b..c" and a lone "." pass.
            foreach (string segment in path.Split('/', '\\'))
            {
                string s = segment.Trim();
                if (s.Length >= 2 && s.Trim('.').Length == 0)
                {
                    return true;
                }
            }
            return false;
        }

        private string trimRequestPath(string input)
        {
            DBG.i(String.Format("trimRequestPath input : {0}", input));
            DBG.i(String.Format("trimRequestPath _cwsPath : {0}", _cwsPath));

            // Only the first occurrence of the prefix is removed, wherever it sits, and the whole
            // input is kept if the prefix is absent. With prefix "/app/webview",
            // "/app/webview/css/a.css" becomes "/css/a.css" before trimming.
            int startIndex = input.IndexOf(_cwsPath);
            string path = (startIndex < 0) ? input : input.Remove(startIndex, _cwsPath.Length);
            // Trimming slashes from both ends turns "/css/a.css" into "css/a.css". It also makes
            // the bare route and the route with a trailing slash both empty, which leads to the
            // index redirect.
            path = path.Trim(new char[] { '/' });

            return path;
        }
    }
}
