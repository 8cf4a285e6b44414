/*
 * Runs a local HTTP server that serves web UI files for GET requests and relays POST bodies to a
 * local Windows service whose port comes from configuration, copying that service's reply back. A
 * POST naming SetServiceLogonCredential is handled first: the domain credentials are validated,
 * the account gets the service logon right, the service account and password are set and the
 * service is restarted, and the body is relayed only if all of that succeeds. Requests are served
 * one at a time on the thread that calls Start, which blocks in an endless loop; Stop, IsListening
 * and GetUrl share the same static listener.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Configuration;
using System.Diagnostics;
using System.Windows;
using System.Windows.Forms;
using System.DirectoryServices.AccountManagement;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;

using System.ServiceProcess;
using SSOAgentWindowsUI.Contracts;
using SSOAgentWindowsUI.Utilities;

namespace SSOAgentWindowsUI.Service
{
    public class AgentListener
    {
        /// <summary>
        /// Shared by every static method; Start adds its only prefix, so GetUrl has a value only
        /// after Start has bound a port.
        /// </summary>
        private static HttpListener HTTP_LISTENER = new HttpListener();

        // Decreases the current process's working set, paging everything out to disk.
        [DllImport("psapi.dll")]
        private static extern int EmptyWorkingSet(IntPtr hwProc);
    
        /// <summary>
        /// Resolves the UI folder and relay URL, binds a free random port on localhost, then loops:
        /// each request is answered and its streams closed before the next GetContext call.
        /// </summary>
        public static void Start()
        {
            // Checked first so an unsupported platform fails before any configuration or port
            // work.
            if (!HttpListener.IsSupported)
            {
                // Handle the situation if HttpListener is not supported on W2K3 OS.
                throw new InvalidOperationException("Not support http listener!");
            }

            //root path
            string rootPath = Environment.CurrentDirectory;
            // A trailing separator lets the configured relative folder be appended directly, e.g.
            // C:\app plus web gives C:\app\web.
            if(!rootPath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                rootPath += Path.DirectorySeparatorChar;

            //ui path
            string WEB_UI_FILES_PATH = rootPath + ConfigurationManager.AppSettings["WEB_UI_FILES_PATH"];
            // Trailing forward slashes are dropped and one platform separator appended, so web/
            // and web both become web\ on Windows; a missing setting concatenates as empty and
            // leaves the root folder itself.
            while (WEB_UI_FILES_PATH.EndsWith("/"))
            {
                WEB_UI_FILES_PATH = WEB_UI_FILES_PATH.Substring(0, WEB_UI_FILES_PATH.Length - 1);
            }

            if (!WEB_UI_FILES_PATH.EndsWith(Path.DirectorySeparatorChar.ToString()))
                WEB_UI_FILES_PATH += Path.DirectorySeparatorChar;

            //get rest server url
            string windowsServiceUrl = "http://localhost:" + ConfigurationManager.AppSettings["WINDOWS_SERVICE_PORT"] + "/";

            //Generate an unused port
            Random rd = new Random();
            // Random.Next excludes its upper bound, so candidates run from 1024 to 65534.
            string port = rd.Next(1024, 65535).ToString();
            // The active listener list is read once, and candidates are redrawn until one matches
            // no listed port, compared as text such as 8080.
            IPEndPoint[] ipEndPoints = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners();

            while (true)
            {
                bool isExist = false;

                foreach (var t in ipEndPoints)
                {
                    if (t.Port.ToString() == port)
                    {
                        // This port has used
                        isExist = true;
                        break;
                    }
                }

                if (!isExist)
                    break;

                port = rd.Next(1024, 65535).ToString();
            }

            //Add listen port
            string[] prefixes = { "http://localhost:" + port + "/" };
            
            foreach (string s in prefixes)
            {
                // The prefix names localhost, so only requests addressed to that host name reach
                // this listener.
                HTTP_LISTENER.Prefixes.Add(s);
            }

            HTTP_LISTENER.Start();
            Console.WriteLine("http server port:" + port);

            //keep listening
            while (true)
            {
                // Note: The GetContext method blocks while waiting for a request. 
                HttpListenerContext context = HTTP_LISTENER.GetContext();

                // context
                HttpListenerRequest request = context.Request;
                HttpListenerResponse response = context.Response;                

                // Process the request here:  
                FileStream fs = null;
                // Declared outside the try so the finally block can close whichever readers,
                // writers and file stream the handled branch opened.
                StreamReader sr = null;
                StreamWriter sw = null;
                BinaryReader br = null;
                BinaryWriter bw = null;
                string uri = "";

                try
                {
                    if (request.HttpMethod.ToUpper() == "GET")
                    {
                        #region Http GET Method

                        // RawUrl holds path and query; the leading slash and everything from ? are
                        // removed, so /js/main.js?v=2 becomes js/main.js.
                        uri = request.RawUrl;

                        if (uri.StartsWith("/"))
                        {
                            uri = uri.Substring(1);
                        }

                        if (uri.Contains("?"))
                        {
                            uri = uri.Substring(0, uri.IndexOf("?"));
                        }

                        // The type is chosen by a case-insensitive suffix only, so an empty path
                        // serves index.html and PAGE.HTM counts as HTML.
                        if (uri == "" || uri.EndsWith("html", StringComparison.OrdinalIgnoreCase) || uri.EndsWith("htm", StringComparison.OrdinalIgnoreCase))
                        {
                            // ResolveUiFilePath keeps the path inside the UI folder; a missing
                            // file or an escaping path surfaces as FileNotFoundException or
                            // DirectoryNotFoundException and becomes a 404 below.
                            fs = new FileStream(ResolveUiFilePath(WEB_UI_FILES_PATH, (uri == "" ? "index.html" : uri)), FileMode.Open, FileAccess.Read);
                            sr = new StreamReader(fs);
                            string content = sr.ReadToEnd();
                            // A StreamWriter over a stream writes UTF-8 without a byte order mark,
                            // so the UTF-8 byte count of the text matches the bytes sent.
                            response.ContentLength64 = Encoding.UTF8.GetByteCount(content);
                            response.ContentType = "text/html";
                            sw = new StreamWriter(response.OutputStream);
                            sw.Write(content);
                        }
                        else if (uri.EndsWith("js", StringComparison.OrdinalIgnoreCase) || uri.EndsWith("css", StringComparison.OrdinalIgnoreCase))
                        { 
                            //.../js/main.js
                            fs = new FileStream(ResolveUiFilePath(WEB_UI_FILES_PATH, uri), FileMode.Open, FileAccess.Read);
                            sr = new StreamReader(fs);
                            string content = sr.ReadToEnd();
                            response.ContentLength64 = Encoding.UTF8.GetByteCount(content);
                            // A js suffix is served as application/x-javascript, and anything else
                            // reaching this branch, which ends in css, as text/css.
                            response.ContentType = (uri.EndsWith("js", StringComparison.OrdinalIgnoreCase) ? "application/x-javascript" : "text/css");
                            sw = new StreamWriter(response.OutputStream);
                            sw.Write(content);
                        }
                        else if (uri.EndsWith("png", StringComparison.OrdinalIgnoreCase) || uri.EndsWith("gif", StringComparison.OrdinalIgnoreCase) || uri.EndsWith("jpg", StringComparison.OrdinalIgnoreCase))
                        {
                            //.../img/banner.png
                            fs = new FileStream(ResolveUiFilePath(WEB_UI_FILES_PATH, uri), FileMode.Open, FileAccess.Read);
                            br = new BinaryReader(fs);
                            // Images are copied as raw bytes, read whole in one call using the
                            // file length.
                            byte[] fileBytes = br.ReadBytes(Convert.ToInt32(fs.Length));

                            if (uri.EndsWith("png", StringComparison.OrdinalIgnoreCase))
                            {
                                response.ContentType = "image/png";
                            }
                            else if (uri.EndsWith("gif", StringComparison.OrdinalIgnoreCase))
                            {
                                response.ContentType = "image/gif";
                            }
                            else if (uri.EndsWith("jpg", StringComparison.OrdinalIgnoreCase))
                            {
                                response.ContentType = "image/jpg";
                            }

                            bw = new BinaryWriter(response.OutputStream);
                            bw.Write(fileBytes);
                        }
                        else
                        {
                            // Any other extension is reported as a missing file, so the 404
                            // handler answers it.
                            throw new FileNotFoundException();
                        }

                        #endregion
                    }
                    else if (request.HttpMethod.ToUpper() == "POST")
                    {
                        #region Http POST Method

                        string jsonString = "";
                        string error = "";
                        // Created before the body is read, but only sent when no error was
                        // recorded.
                        HttpWebRequest serverRequest = WebRequest.Create(windowsServiceUrl) as HttpWebRequest;
                        sr = new StreamReader(request.InputStream, Encoding.UTF8);
                        jsonString = sr.ReadToEnd();

                        #region server logon service with the user, and then standard run

                        // The method is spotted by a quoted substring in the raw body, before any
                        // parsing; other POST bodies go straight to relaying.
                        if (jsonString.Contains("\"SetServiceLogonCredential\""))
                        {
                            // Malformed JSON throws SerializationException, which the handler
                            // below answers with 400.
                            ServiceLogonUserInput jsonValue = JsonSerializer.Deserialize<ServiceLogonUserInput>(jsonString);
                            // A missing MethodInput gives an empty name and a null password; the
                            // empty name has no backslash and so records the generic error.
                            string inputDomainAndUserName = jsonValue.MethodInput?.ServiceLogonUserName ?? "";
                            string logonUserPasswd = jsonValue.MethodInput?.ServiceLogonPasswd;

                            string logonDomain = "";
                            string logonUserName = "";
                            int indexInput = inputDomainAndUserName.IndexOf("\\");
                            if (indexInput != -1)
                            {
                                logonDomain = inputDomainAndUserName.Substring(0, indexInput);
                                logonUserName = inputDomainAndUserName.Substring(indexInput + 1);
                            }
                            else
                                error = "Username or password is incorrect.";
                           
                            #region validate the user credentials.

                            //Determine whether the credentials are valid
                            if (error == "")
                            {
                                // Credentials are checked against the domain of the account
                                // running this process; the typed domain reaches the later steps
                                // only as part of the full name.
                                String attemptLogonDomain = Environment.UserDomainName;
                                PrincipalContext principalContext = null;
                                bool isEffectiveMember = false;

                                try
                                {
                                    principalContext = new PrincipalContext(ContextType.Domain, attemptLogonDomain);
                                    // The user part is upper-cased before validation; any
                                    // exception, such as an unreachable domain, is kept as the
                                    // error message.
                                    isEffectiveMember = principalContext.ValidateCredentials(logonUserName.ToUpper(), logonUserPasswd);
                                }
                                catch (Exception e)
                                {
                                    error = e.Message;
                                }

                                // There are three outcomes: an exception leaves its message and
                                // skips the steps, a false result without an exception records the
                                // generic error, and a true result runs the three steps.
                                if (!isEffectiveMember && error == "")
                                {
                                    error = "Username or password is incorrect.";
                                }
                                else
                                {
                                    if (error == "")
                                    {
                                        try
                                        {
                                            //Step 1: Grant a user the "Log on as a Service" right.
                                            LsaSecurityHelper.AddAccountRights(inputDomainAndUserName);

                                            //Step 2: config the credential to the windows service.
                                            ServiceHelper.SetWindowsServiceCreds("SSOAgentService", inputDomainAndUserName, logonUserPasswd);

                                            //Step 3: restart service
                                            ServiceController scService = new ServiceController("SSOAgentService");
                                            // A running service is stopped first so the new
                                            // account takes effect on start; each wait gives up
                                            // after 30 seconds with an exception that is caught
                                            // below.
                                            if (scService.Status != ServiceControllerStatus.Stopped)
                                            {
                                                scService.Stop();
                                                scService.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                                            }

                                            scService.Start();
                                            scService.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                                        }
                                        catch (Exception e)
                                        {
                                            error = e.Message;
                                        }
                                    }
                                }
                            }

                            #endregion
                        }
                        #endregion

                        // With no error the original body is relayed unchanged, including after a
                        // successful credential call, using the browser's method and content type.
                        if (error == "")
                        {
                            serverRequest.Method = request.HttpMethod;
                            serverRequest.ContentType = request.ContentType;

                            // The length is the UTF-8 byte count of the text read, so multi-byte
                            // characters are counted as the bytes actually written.
                            byte[] requestBytes = Encoding.UTF8.GetBytes(jsonString);
                            serverRequest.ContentLength = requestBytes.Length;
                            
                            //receive for browser request message, and then resend to windows service
                            using (Stream requestStream = serverRequest.GetRequestStream())
                            {
                                requestStream.Write(requestBytes, 0, requestBytes.Length);
                            }

                            //receive for windows service response message
                            WebResponse serverResponse = serverRequest.GetResponse();

                            if (serverResponse == null)
                            {
                                throw new HttpListenerException();
                            }

                            // Headers are copied with their first value only; Content-Length is
                            // left out because the body length is set again below, and either
                            // Content-Length or Content-Type being present copies the service's
                            // content type.
                            foreach (string headName in serverResponse.Headers.AllKeys)
                            {
                                string[] headValues = serverResponse.Headers.GetValues(headName);
                                if (headValues.Length > 0)
                                {
                                    if (headName != "Content-Length" && headName != "Content-Type")
                                    {
                                        response.Headers.Add(headName, headValues[0]);
                                    }
                                    else
                                    {
                                        response.ContentType = serverResponse.ContentType;
                                    }
                                }
                            }

                            // The reply is read as text and re-encoded as UTF-8, and
                            // ContentLength64 is set from that byte count.
                            sr = new StreamReader(serverResponse.GetResponseStream());
                            string cont = sr.ReadToEnd();
                            serverResponse.Close();

                            //send the windows service response message
                            byte[] bytes = Encoding.UTF8.GetBytes(cont);
                            response.ContentLength64 = bytes.Length;
                            bw = new BinaryWriter(response.OutputStream);
                            bw.Write(bytes, 0, bytes.Length);
                        }
                        else
                        {
                            // Errors use status 200 with a body holding the message twice; single
                            // quotes are removed because the message sits inside single-quoted
                            // values, e.g. Can't becomes Cant.
                            response.StatusCode = (int)HttpStatusCode.OK; //StatusCode must be 200 for compatibility with Ext.Direct
                            error = error.Replace("'", "");
                            string strResponseValue = "{Result:false, Message:'" + error + "', MethodOutput: {Message: '" + error + "'}}";
                            response.ContentLength64 = Encoding.UTF8.GetByteCount(strResponseValue);
                            response.ContentType = "application/json";
                            sw = new StreamWriter(response.OutputStream);
                            sw.Write(strResponseValue);
                        }

                        #endregion
                    }
                    else
                    {
                        // Methods other than GET and POST are answered 405 with an empty body and
                        // closed here.
                        response.StatusCode = (int)HttpStatusCode.MethodNotAllowed;
                        response.Close();
                    }
                }
                catch (IOException e) when (e is FileNotFoundException || e is DirectoryNotFoundException)
                {
                    // Reached for files that don't exist and for paths outside the UI folder.
                    response.StatusCode = (int)HttpStatusCode.NotFound;
                    string strResponseValue = "<html>404 Not Found</html>";
                    response.ContentLength64 = Encoding.UTF8.GetByteCount(strResponseValue);
                    response.ContentType = "text/html";
                    sw = new StreamWriter(response.OutputStream);
                    sw.Write(strResponseValue);
                }
                catch (Exception e) when (e is HttpListenerException || e is SerializationException)
                {
                    // HttpListenerException, including the one thrown when the service returns no
                    // response, and JSON parse failures give 400 with an empty body.
                    response.StatusCode = (int)HttpStatusCode.BadRequest;
                    response.ContentType = "text/html";
                    sw = new StreamWriter(response.OutputStream);
                    sw.Write("");
                }
                catch (WebException e)
                {
                    // Relay failures keep the default status and return the same error body shape
                    // as failed credential calls.
                    string error = e.Message.Replace("'", "");
                    string strResponseValue = "{Result:false, Message:'" + error + "', MethodOutput: {Message: '" + error + "'}}";
                    response.ContentLength64 = Encoding.UTF8.GetByteCount(strResponseValue);
                    response.ContentType = "application/json";
                    sw = new StreamWriter(response.OutputStream);
                    sw.Write(strResponseValue);
                }
                finally
                {
                    // Cleanup has its own try so a listener error while closing is swallowed and
                    // the loop goes on to the next request.
                    try
                    {
                        // Writers are closed before readers and the file stream; closing a writer
                        // flushes it and closes the response output stream, which completes the
                        // reply.
                        if (sw != null)
                        {
                            sw.Close();
                        }

                        if (sr != null)
                        {
                            sr.Close();
                        }

                        if (bw != null)
                        {
                            bw.Close();
                        }

                        if (br != null)
                        {
                            br.Close();
                        }

                        if (fs != null)
                        {
                            fs.Close();
                        }

                        // Trim the working set once it reaches 200 MB.
                        long memory = Process.GetCurrentProcess().WorkingSet64;

                        // 200 * 1024 * 1024 is 209,715,200 bytes; the check runs after every
                        // request, and EmptyWorkingSet only trims the working set, leaving the
                        // process running.
                        if (memory >= 200 * 1024 * 1024)
                        {
                            EmptyWorkingSet(Process.GetCurrentProcess().Handle);
                        }
                    }
                    catch (HttpListenerException)
                    {
                        //Do nothing
                    }
                }
            }
        }

        /// <summary>
        /// Both paths are made absolute, so .. segments are resolved before the prefix check; e.g.
        /// base C:\app\web\ with ../app.config gives C:\app\app.config, which lacks the prefix and
        /// throws FileNotFoundException. A rooted relative path replaces the base in Path.Combine
        /// and fails the same check.
        /// </summary>
        private static string ResolveUiFilePath(string basePath, string relativePath)
        {
            string baseFull = Path.GetFullPath(basePath);
            // The base must end with a separator so that C:\app\web doesn't accept C:\app\webx as
            // inside it.
            if (!baseFull.EndsWith(Path.DirectorySeparatorChar.ToString()))
                baseFull += Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(Path.Combine(baseFull, relativePath));
            // Compared case-insensitively, matching how Windows treats path case.
            if (!fullPath.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase))
            {
                throw new FileNotFoundException();
            }
            return fullPath;
        }

        public static void Stop()
        {
            HTTP_LISTENER.Stop();
        }

        public static bool IsListening()
        {
            return HTTP_LISTENER.IsListening;
        }


        public static string GetUrl()
        {
            return HTTP_LISTENER.Prefixes.First();
        }
    }
}
