// Stand-in for the hub's servers (IdentityServer, OpenBusiness web API and back end, Datum directory),
// which cannot be had here: on http://127.0.0.1:PORT/ it answers the calls that the checks of PreInstallation Checker make,
// keeping uploaded and downloadable files in one folder.
// Start: HubServer.exe PORT FOLDER
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Servers.Models;

namespace HubServer
{
    public class Server : IDisposable
    {
        private static readonly string[] _pages =
            { "/index.html", "/swagger/index.html", "/Directory/Service.asmx", "/Directory_Rest/swagger/index.html" };

        private readonly HttpListener _listener = new HttpListener();
        private readonly HashSet<string> _tokens = new HashSet<string>();
        private readonly string _folder;

        public Server(int port, string folder)
        {
            _folder = folder;
            _listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
            _listener.Start();
            Task.Run(ListenAsync);
        }

        public static void Main(string[] args)
        {
            using (new Server(int.Parse(args[0]), args[1]))
            {
                Console.WriteLine("Listening on http://127.0.0.1:{0}/ with folder {1}; Enter stops", args[0], args[1]);
                Console.ReadLine();
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private async Task ListenAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return; // stopped
                }
                _ = Task.Run(() => AnswerAsync(context.Request, context.Response));
            }
        }

        private async Task AnswerAsync(HttpListenerRequest request, HttpListenerResponse response)
        {
            string path = request.Url.AbsolutePath;
            bool isGet = request.HttpMethod == "GET";
            try
            {
                if (isGet && _pages.Any(page => IsPath(path, page)))
                    Write(response, "text/html", Encoding.UTF8.GetBytes("<html><body>" + path + "</body></html>"));
                else if (!isGet && IsPath(path, "/api/Token"))
                    IssueToken(request, response);
                else if (!isGet && IsPath(path, "/api/UtilityCheck/Upload"))
                    await StoreUploadAsync(request, response);
                else if (isGet && IsPath(path, "/api/UtilityCheck/Download"))
                    SendDownload(request, response);
                else
                    response.StatusCode = 404;
            }
            catch (Exception ex)
            {
                response.StatusCode = 500;
                Write(response, "text/plain", Encoding.UTF8.GetBytes(ex.Message));
            }
            response.Close();
        }

        private static bool IsPath(string path, string expected)
        {
            return string.Equals(path, expected, StringComparison.OrdinalIgnoreCase);
        }

        private void IssueToken(HttpListenerRequest request, HttpListenerResponse response)
        {
            TokenRequestModel tokenRequest;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                tokenRequest = JsonConvert.DeserializeObject<TokenRequestModel>(reader.ReadToEnd());

            if (tokenRequest == null || string.IsNullOrEmpty(tokenRequest.Username) || string.IsNullOrEmpty(tokenRequest.Password) ||
                string.IsNullOrEmpty(tokenRequest.ClientName) || string.IsNullOrEmpty(tokenRequest.ClientSecret))
            {
                response.StatusCode = 401;
                return;
            }

            string token = Guid.NewGuid().ToString("N");
            lock (_tokens)
                _tokens.Add(token);

            TokenResponseModel tokenResponse = new TokenResponseModel
            {
                UserData = new User { Username = tokenRequest.Username },
                RequestApi = tokenRequest.ApiName,
                ClientData = new Client { Name = tokenRequest.ClientName },
                token = token
            };
            Write(response, "application/json", Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(tokenResponse)));
        }

        /// <summary>
        /// A token this server issued, or 401
        /// </summary>
        private bool IsAuthorized(HttpListenerRequest request, HttpListenerResponse response)
        {
            AuthenticationHeaderValue authorization;
            bool isAuthorized = AuthenticationHeaderValue.TryParse(request.Headers["Authorization"], out authorization) &&
                                authorization.Scheme == "Bearer";
            lock (_tokens)
                isAuthorized = isAuthorized && _tokens.Contains(authorization.Parameter);
            if (!isAuthorized)
                response.StatusCode = 401;
            return isAuthorized;
        }

        private async Task StoreUploadAsync(HttpListenerRequest request, HttpListenerResponse response)
        {
            if (!IsAuthorized(request, response))
                return;

            var body = new StreamContent(request.InputStream);
            body.Headers.ContentType = MediaTypeHeaderValue.Parse(request.ContentType);
            MultipartMemoryStreamProvider multipart = await body.ReadAsMultipartAsync();

            HttpContent file = multipart.Contents.FirstOrDefault(part => part.Headers.ContentDisposition?.Name?.Trim('"') == "file");
            if (file == null)
            {
                response.StatusCode = 400;
                return;
            }
            string fileName = Path.GetFileName(file.Headers.ContentDisposition.FileName.Trim('"'));
            File.WriteAllBytes(Path.Combine(_folder, fileName), await file.ReadAsByteArrayAsync());
        }

        private void SendDownload(HttpListenerRequest request, HttpListenerResponse response)
        {
            if (!IsAuthorized(request, response))
                return;

            string file = Path.Combine(_folder, Path.GetFileName(request.QueryString["fileName"] ?? string.Empty));
            if (File.Exists(file))
                Write(response, "application/octet-stream", File.ReadAllBytes(file));
            else
                response.StatusCode = 404;
        }

        private static void Write(HttpListenerResponse response, string contentType, byte[] bytes)
        {
            response.ContentType = contentType;
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }
    }
}
