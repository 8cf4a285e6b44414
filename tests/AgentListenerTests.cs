/*
 * Drives the running AgentListener over HTTP. A class fixture starts a python3 service script and
 * shows the Main window, so the listener is up and its URL is known before any test runs. Helper
 * methods send requests, read response bodies as bytes or UTF-8 text, and build
 * SetServiceLogonCredential calls. The tests check content types by file extension, 404 answers
 * for unknown or escaping paths, relaying of method calls to the service, and credential checks.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using SSOAgentWindowsUI.Service;
using Xunit;

namespace SSOAgentWindowsUI.Tests
{
    //Starts what the README's start command starts: the Windows service stand-in, then the main window with its AgentListener.
    public class MainWindowFixture : IDisposable
    {
        private readonly Process windowsService;
        private readonly Main mainWindow;

        public MainWindowFixture()
        {
            // Sets the working directory to the test output folder, so the relative script name
            // and the WebUI and outside.html paths used by the tests resolve there.
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            ProcessStartInfo startInfo = new ProcessStartInfo("python3", "windows_service.py \"" + AppDomain.CurrentDomain.SetupInformation.ConfigurationFile + "\"");
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;
            windowsService = Process.Start(startInfo);
            // Reads one line of the script's output, which holds back the window until the script
            // has printed it.
            windowsService.StandardOutput.ReadLine();

            // Main's constructor waits until AgentListener is listening, so GetUrl is usable once
            // it returns.
            mainWindow = new Main();
            mainWindow.Show();
        }

        public void Dispose()
        {
            // Closing the window raises FormClosed, which stops the listener; the script process
            // is then killed.
            mainWindow.Close();
            windowsService.Kill();
        }
    }

    public class AgentListenerTests : IClassFixture<MainWindowFixture>
    {
        private const string IncorrectCredentials = "{Result:false, Message:'Username or password is incorrect.', MethodOutput: {Message: 'Username or password is incorrect.'}}";

        private static HttpWebResponse Send(string method, string path, string body = null)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(AgentListener.GetUrl() + path);
            request.Method = method;
            request.Timeout = 10000;
            if (body != null)
            {
                request.ContentType = "application/json";
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                request.GetRequestStream().Write(bytes, 0, bytes.Length);
            }
            try
            {
                return (HttpWebResponse)request.GetResponse();
            }
            catch (WebException e)
            {
                // Error statuses such as 404 or 400 throw WebException, and its Response is
                // returned so tests can check the status and body.
                return (HttpWebResponse)e.Response;
            }
        }

        private static byte[] ReadBytes(HttpWebResponse response)
        {
            using (MemoryStream memory = new MemoryStream())
            {
                response.GetResponseStream().CopyTo(memory);
                // The response is closed after copying, so each response can be read only once.
                response.Close();
                return memory.ToArray();
            }
        }

        private static string ReadText(HttpWebResponse response)
        {
            return Encoding.UTF8.GetString(ReadBytes(response));
        }

        private static string SetServiceLogonCredential(string userName, string password)
        {
            // Doubles backslashes so that a name like CORP\ssoagent stays valid JSON; the password
            // is inserted as is.
            return ReadText(Send("POST", "", "{\"MethodName\":\"SetServiceLogonCredential\",\"MethodInput\":{\"ServiceLogonUserName\":\"" + userName.Replace("\\", "\\\\") + "\",\"ServiceLogonPasswd\":\"" + password + "\"}}"));
        }

        [Fact]
        public void ServesTheUiFilesByExtension()
        {
            HttpWebResponse page = Send("GET", "");
            Assert.Equal("text/html", page.ContentType);
            Assert.Contains("<script src=\"js/main.js\">", ReadText(page));

            // The ?v=1 query must not change which file is served or its content type.
            HttpWebResponse script = Send("GET", "js/main.js?v=1");
            Assert.Equal("application/x-javascript", script.ContentType);
            Assert.Contains("SetServiceLogonCredential", ReadText(script));

            // Compared byte for byte below, so the file must be sent without any text conversion.
            byte[] image = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0x00, 0xFF };
            File.WriteAllBytes(Path.Combine("WebUI", "test.png"), image);
            HttpWebResponse png = Send("GET", "test.png");
            Assert.Equal("image/png", png.ContentType);
            Assert.Equal(image, ReadBytes(png));
        }

        [Fact]
        public void AnswersNotFoundForUnknownFilesAndPathsOutsideTheUiFolder()
        {
            HttpWebResponse unknown = Send("GET", "index.txt");
            Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
            Assert.Equal("<html>404 Not Found</html>", ReadText(unknown));
            using (HttpWebResponse missingFolder = Send("GET", "nofolder/main.js"))
            {
                Assert.Equal(HttpStatusCode.NotFound, missingFolder.StatusCode);
            }

            //A raw request, since WebRequest would drop the "..".
            File.WriteAllText("outside.html", "<html>outside</html>");
            Uri url = new Uri(AgentListener.GetUrl());
            using (TcpClient client = new TcpClient(url.Host, url.Port))
            {
                NetworkStream stream = client.GetStream();
                // A single HTTP/1.0 request; only the status line is read, and it must be 404
                // rather than the file one folder above WebUI.
                byte[] request = Encoding.ASCII.GetBytes("GET /../outside.html HTTP/1.0\r\nHost: localhost\r\n\r\n");
                stream.Write(request, 0, request.Length);
                Assert.StartsWith("HTTP/1.1 404", new StreamReader(stream).ReadLine());
            }
        }

        [Fact]
        public void RelaysCallsToTheWindowsService()
        {
            HttpWebResponse status = Send("POST", "", "{\"MethodName\":\"GetStatus\",\"MethodInput\":{}}");
            Assert.Equal("application/json", status.ContentType);
            Assert.Contains("\"MethodName\": \"GetStatus\"", ReadText(status));

            Assert.Contains("\"MethodName\": \"GetVersion\"", ReadText(Send("POST", "", "{\"MethodName\":\"GetVersion\",\"MethodInput\":{}}")));

            //The service answers a body that is no call with an error status.
            Assert.Equal("{Result:false, Message:'The remote server returned an error: (400) Bad Request.', MethodOutput: {Message: 'The remote server returned an error: (400) Bad Request.'}}", ReadText(Send("POST", "", "no call")));
        }

        [Fact]
        public void SetServiceLogonCredentialRefusesBadCredentials()
        {
            Assert.Equal(IncorrectCredentials, SetServiceLogonCredential("nobackslash", "Agent-Pass1"));
            Assert.Equal(IncorrectCredentials, SetServiceLogonCredential("CORP\\ssoagent", "wrong"));
            // A call without MethodInput gets the same incorrect-credentials answer, not an error
            // status.
            Assert.Equal(IncorrectCredentials, ReadText(Send("POST", "", "{\"MethodName\":\"SetServiceLogonCredential\"}")));
            // Unparseable JSON, by contrast, must be answered with status 400.
            using (HttpWebResponse malformed = Send("POST", "", "{\"SetServiceLogonCredential\""))
            {
                Assert.Equal(HttpStatusCode.BadRequest, malformed.StatusCode);
            }
        }

        [Fact]
        public void SetServiceLogonCredentialGoesOnToTheLsaForAValidUser()
        {
            string reply = SetServiceLogonCredential("CORP\\ssoagent", "Agent-Pass1");

            // Only the start is checked: with valid credentials the failure comes from the
            // advapi32 call, which shows the credential check passed and the service configuration
            // step was reached.
            Assert.StartsWith("{Result:false, Message:'advapi32", reply);
        }
    }
}
