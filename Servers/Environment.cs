/*
 * Supplies the connection settings for each of the three enum values and a blocking HTTP
 * reachability check. GetEnvironment builds a new Environment holding the directory, business,
 * token and DICOM settings for the chosen case, and callers pass those strings on to their own
 * network code. IsServerReachable sends one GET and reports success only for a 200 answer,
 * returning any exception message through its out parameter. The only state shared between calls
 * is the process-wide ServicePointManager settings that the check overwrites each time it runs.
 */
using System;
using System.Net;

namespace Servers
{
    /// <summary>
    /// Chooses which hard-coded block GetEnvironment fills in; an integer cast to this enum outside
    /// the three members reaches the default branch.
    /// </summary>
    public enum EnvironmentTypes  {
        VELDEREN_TEST,// => ambiente di test del partner per accedere ai server
        DRARIMEX_TEST,// => ambiente di test
        DRARIMEX_PROD// => ambiente di produzione
    }
    /// <summary>
    /// Holds settings only and does no validation; GetEnvironment returns a new instance on every
    /// call, so a caller can change one without affecting others.
    /// </summary>
    public class Environment {
        public string ServerDirectoryRestUriPath { get; set; }
        public string ServerDirectoryAsmxPath { get; set; }
        public string ServerOpenBusinessUriPath { get; set; }
        public string ServerOpenBusinessBackEndUriPath { get; set; }

        /// <summary>
        /// These five credential settings match, one for one, the fields of TokenRequestModel.
        /// </summary>
        public string ServerToken_UriPath { get; set; }
        public string ServerToken_Username { get; set; }
        public string ServerToken_Password { get; set; }
        public string ServerToken_ClientSecret { get; set; }
        public string ServerToken_ClientName { get; set; }
        public string ServerToken_ApiName { get; set; }

        /// <summary>
        /// Holds an IP literal in one case and a host name in the other two.
        /// </summary>
        public string DicomServer_Ip { get; set; }
        /// <summary>
        /// Every case shown sets the same port; the default branch leaves it at 0.
        /// </summary>
        public int DicomServer_Port { get; set; }
    }
    public class Environments    {
        /// <summary>
        /// To get the default configuration of an environment
        /// </summary>
        public static Environment GetEnvironment(EnvironmentTypes currentType) {
            // Created before the switch so that even the default branch returns a non-null object,
            // with all strings null and the port at 0.
            Environment result = new Environment();
            switch (currentType) {
                case EnvironmentTypes.VELDEREN_TEST:
                    //Server Directory
                    result.ServerDirectoryRestUriPath = "http://172.26.240.54:8084"; //REST
                    result.ServerDirectoryAsmxPath = "http://172.26.240.54/Directory/Service.asmx"; //ASMX

                    //Server Open Business
                    result.ServerOpenBusinessUriPath = "https://api.intermediary-test.example/swagger/index.html";
                    result.ServerOpenBusinessBackEndUriPath = "https://api.intermediary-test.example";

                    //Token
                    result.ServerToken_UriPath = "https://identity.intermediary-test.example";
                    result.ServerToken_Username = "<username>";
                    result.ServerToken_Password = "<password>";
                    result.ServerToken_ClientSecret = "<client-secret>";
                    result.ServerToken_ClientName = "<client-name>";
                    // The API name is identical in all three cases; only the URIs and credentials
                    // differ.
                    result.ServerToken_ApiName = "IbisApi";

                    //Dicom Server
                    result.DicomServer_Ip = "172.26.240.54";
                    result.DicomServer_Port = 1975;
                    break;
                case EnvironmentTypes.DRARIMEX_TEST:
                    //Server Directory
                    result.ServerDirectoryRestUriPath = "https://directory-test.hub.example/Directory_Rest/swagger/index.html";
                    result.ServerDirectoryAsmxPath = "https://directory-test.hub.example/Directory/service.asmx";

                    //Server Open Business
                    result.ServerOpenBusinessUriPath = "https://webapi-test.hub.example/swagger/index.html";
                    result.ServerOpenBusinessBackEndUriPath = "https://files-test.hub.example";

                    //Token
                    result.ServerToken_UriPath = "https://identity-test.hub.example";
                    result.ServerToken_Username = "<username>";
                    result.ServerToken_Password = "<password>";
                    result.ServerToken_ClientSecret = "<client-secret>";
                    result.ServerToken_ClientName = "<client-name>";
                    result.ServerToken_ApiName = "IbisApi";

                    //Dicom Server
                    result.DicomServer_Ip = "directory-test.hub.example";
                    result.DicomServer_Port = 1975;
                    break;
                case EnvironmentTypes.DRARIMEX_PROD:
                    //Server Directory
                    result.ServerDirectoryRestUriPath = "https://directory.hub.example/Directory_Rest/swagger/index.html";
                    result.ServerDirectoryAsmxPath = "https://directory.hub.example/Directory/Service.asmx";

                    //Server Open Business
                    result.ServerOpenBusinessUriPath = "https://webapi.hub.example/swagger/index.html";
                    result.ServerOpenBusinessBackEndUriPath = "https://files.hub.example";

                    //Token
                    result.ServerToken_UriPath = "https://identity.hub.example";
                    result.ServerToken_Username = "<username>";
                    result.ServerToken_Password = "<password>";
                    result.ServerToken_ClientSecret = "<client-secret>";
                    result.ServerToken_ClientName = "<client-name>";
                    result.ServerToken_ApiName = "IbisApi";

                    //Dicom Server
                    result.DicomServer_Ip = "directory.hub.example";
                    result.DicomServer_Port = 1975;
                    break;
                // An unknown value does not throw, so callers must treat null settings as "no
                // configuration".
                default:
                    break;
            }
            return result;
        }
        /// <summary>
        /// Controlli di rete
        /// </summary>
        public static bool IsServerReachable(string url, out string messageError) {
            // Both assignments are static and process-wide: every later ServicePointManager-based
            // request in the process also uses TLS 1.2 only, not just this check.
            ServicePointManager.Expect100Continue = true;
            ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            messageError = string.Empty;
            // Stays false unless the status is exactly 200, so a 204 or another non-error code
            // returns false with an empty messageError.
            bool result = false;
            try {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                // The limit is 15000 ms, or 15 seconds, for GetResponse; running out raises a
                // WebException that the first catch handles.
                req.Timeout = 15000;
                // GetResponse throws for error statuses such as 404 or 500, so only non-error
                // codes reach the status test; disposal releases the connection.
                using (var resp = (HttpWebResponse)req.GetResponse()) {
                    if (resp.StatusCode == HttpStatusCode.OK)
                        result = true;
                }
            } catch (WebException we) {
                messageError = we.Message;
            } catch (Exception e) {
                messageError = e.Message;
            }
            return result;
        }
    }
}
