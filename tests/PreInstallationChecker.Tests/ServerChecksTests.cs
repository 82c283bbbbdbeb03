/*
 * Tests the HTTP checks against an in-process HubServer.Server on a loopback port. xUnit builds a
 * new instance for every test, so each test gets its own port and its own temporary folder, from
 * which the server serves downloads and into which it writes uploads. Dispose closes the listener
 * and deletes the folder.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Servers;
using Servers.Models;
using Xunit;

namespace PreInstallationChecker.Tests
{
    /// <summary>
    /// The checks that talk to the hub's servers, against the stand-in HubServer on 127.0.0.1
    /// </summary>
    public class ServerChecksTests : IDisposable
    {
        // the test file that ships with the program, copied beside the tests
        private static readonly string _fileToUpload = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Files", "FileTestUpload.txt");

        private readonly string _folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        private readonly string _serverUriPath;
        private readonly HubServer.Server _server;

        public ServerChecksTests()
        {
            // FreePort only learns a number the system had free; the server then binds its
            // listener to that number.
            int port = FreePort();
            _serverUriPath = string.Format("http://127.0.0.1:{0}", port);
            _server = new HubServer.Server(port, _folder);
        }

        public void Dispose()
        {
            _server.Dispose();
            Directory.Delete(_folder, true);
        }

        private static int FreePort()
        {
            // Port 0 lets the system choose a free port. The listener is stopped at once so the
            // number can be bound again, here by HubServer or, in the reachability test, used as a
            // port nobody listens on.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// The test file as SendUploadRequestAsync builds it
        /// </summary>
        private static MultipartFormDataContent UploadContent()
        {
            var content = new MultipartFormDataContent();
            var fileContent = new ByteArrayContent(File.ReadAllBytes(_fileToUpload));
            fileContent.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse("multipart/form-data");
            // The part is named file, the only part the server stores; it is saved under the given
            // file name in the server's folder, where the upload test reads it back.
            content.Add(fileContent, "file", Path.GetFileName(_fileToUpload));
            return content;
        }

        [Fact]
        public void IsServerReachable_OnlyForPageAnsweredOk()
        {
            // The server answers 200 with a small HTML page for this path, so the check passes
            // with an empty message.
            Assert.True(Environments.IsServerReachable(_serverUriPath + "/swagger/index.html", out string msgError));
            Assert.Equal("", msgError);

            // Unknown paths get 404, which the message must contain.
            Assert.False(Environments.IsServerReachable(_serverUriPath + "/swagger/missing.html", out msgError));
            Assert.Contains("404", msgError);

            // A freshly freed port has no listener, so the connection itself fails.
            Assert.False(Environments.IsServerReachable(string.Format("http://127.0.0.1:{0}/index.html", FreePort()), out msgError));
            Assert.NotEmpty(msgError);
        }

        [Fact]
        public async Task UploadDownload_WithToken()
        {
            byte[] resultPack = Encoding.UTF8.GetBytes("result pack");
            // Placed in the server's folder beforehand, so the download can return it by this
            // name.
            File.WriteAllBytes(Path.Combine(_folder, "result_pack_20210101000100000000.zip"), resultPack);

            // The server issues a token for any request with non-empty Username, Password,
            // ClientName and ClientSecret; ApiName is only echoed back.
            TokenRequestModel request = new TokenRequestModel { Username = "user", Password = "password", ClientSecret = "secret", ClientName = "client", ApiName = "IbisApi" };
            var tokenContent = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");
            GenericResponse responseGetToken = await GenericHttpRequests.PostURIAsync(new Uri(_serverUriPath + "/api/Token"), tokenContent, (string)null);
            Assert.Equal(HttpStatusCode.OK, responseGetToken.StatusCode);
            string token = JsonConvert.DeserializeObject<TokenResponseModel>(await responseGetToken.Content.ReadAsStringAsync()).token;
            Assert.False(string.IsNullOrEmpty(token));

            // The server accepts uploads and downloads only with a Bearer Authorization header
            // holding a token it issued.
            GenericResponse responseFileUpload = await GenericHttpRequests.PostURIAsync(new Uri(_serverUriPath + "/api/UtilityCheck/Upload"), UploadContent(), token);
            Assert.Equal(HttpStatusCode.OK, responseFileUpload.StatusCode);
            Assert.Equal(File.ReadAllBytes(_fileToUpload), File.ReadAllBytes(Path.Combine(_folder, "FileTestUpload.txt")));

            GenericResponse responseFileDownload = await GenericHttpRequests.GetURIAsync(new Uri(_serverUriPath + "/api/UtilityCheck/Download?fileName=result_pack_20210101000100000000.zip"), token);
            Assert.Equal(HttpStatusCode.OK, responseFileDownload.StatusCode);
            Assert.Equal(resultPack, await responseFileDownload.Content.ReadAsByteArrayAsync());
        }

        [Fact]
        public async Task Upload_WithoutToken_IsRefused()
        {
            // An empty token must not pass; the server answers 401 before reading the body.
            GenericResponse responseFileUpload = await GenericHttpRequests.PostURIAsync(new Uri(_serverUriPath + "/api/UtilityCheck/Upload"), UploadContent(), string.Empty);
            Assert.Equal(HttpStatusCode.Unauthorized, responseFileUpload.StatusCode);
            Assert.StartsWith("statuscode=401", responseFileUpload.Message);
        }
    }
}
