/*
 * Runs a set of pre-installation checks from a WPF window. Each result is shown as a colored
 * bullet image plus a status text, and details are appended to a shared log text box. The server,
 * port and upload/download checks parse the CurrentEnvironment setting into EnvironmentTypes and
 * take their addresses and credentials from the matching Environment. Blocking network probes run
 * inside Task.Run and send every control update back through Dispatcher.Invoke. The OS, framework,
 * proxy and HTTP upload/download checks run on the UI thread. A counter shared by all checks keeps
 * the busy indicator visible until the last running check ends, and an access token fetched once
 * is reused by later upload and download requests.
 */
using Newtonsoft.Json;
using Servers;
using Servers.Models;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using OperatingSystems;
using System.Net.Http;
using System.Text;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Net.Sockets;
using NetFrameworks;
using Environment = Servers.Environment;

namespace PreInstallationChecker
{
    /// <summary>
    /// Logica di interazione per MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Maps a color key (for example "GREEN" or "RED") to its bullet image. Every status update
        /// looks images up by these exact keys, so a key missing from the list in
        /// InitializeImageSources would throw KeyNotFoundException at the point of use.
        /// </summary>
        private Dictionary<string, System.Windows.Media.ImageSource> _imageSources;
        /// <summary>
        /// Access token for the back end. It stays empty until the first successful token request
        /// and is then reused for every later upload and download check without being requested
        /// again.
        /// </summary>
        private string _token = string.Empty;

        /// <summary>
        /// Number of checks currently running. StartBusyIndicator and StopBusyIndicator use it so
        /// that overlapping checks share one busy indicator.
        /// </summary>
        private int _busyIndicatorInstance = 0;

        public MainWindow()
        {
            // InitializeComponent must run first because it creates the named controls, such as
            // txtEnvironmentType, that the following lines and the startup installation check
            // write to.
            InitializeComponent();
            // Shows the configured environment name exactly as stored, even if it later fails to
            // parse as an EnvironmentTypes value in the checks.
            txtEnvironmentType.Text = PreInstallationChecker.Properties.Settings.Default.CurrentEnvironment;
            // The image map must be filled before any click handler runs, because every handler
            // reads bullet images from it.
            InitializeImageSources();
            CheckFirstInstallation();
        }

        private void mnu_Click(object sender, RoutedEventArgs e)
        {
            MenuItem clickedMenuItem = (MenuItem)sender;

            // The switch matches on the header text. A header that isn't a string becomes null and
            // matches no case, and an unknown header does nothing.
            switch (clickedMenuItem.Header as string)
            {
                case "Info":
                    // The version shown is the one stamped on the running assembly, not a value
                    // from settings.
                    string message = string.Format("PreInstallation Checker\r\nversion {0}\r\n \r\n© 2021 DrariMex", System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString());
                    MessageBox.Show(message, "PreInstallation Checker Version", MessageBoxButton.OK, MessageBoxImage.Information);
                    break;

                case "Exit":
                    System.Windows.Application.Current.Shutdown();
                    break;
            }
        }

        #region Initialize
        private void InitializeImageSources()
        {
            _imageSources = new Dictionary<string, System.Windows.Media.ImageSource>();
            string[] colors = { "BLUE", "EMPTY", "GRAY", "GREEN", "ORANGE", "RED", "YELLOW" };
            for (int i = 0; i < colors.Length; ++i)
            {
                // Builds a relative pack URI to an embedded resource from the color name. For
                // example, "GREEN" resolves to the resource Images/Bullets/bulletGREEN.png.
                Uri uri = new Uri("/PreInstallationChecker;component/Images/Bullets/bullet" + colors[i] + ".png", UriKind.Relative);
                _imageSources.Add(colors[i], new System.Windows.Media.Imaging.BitmapImage(uri));
            }
        }

        #endregion

        #region Click control events

        private void BtnCheckFramework_Click(object sender, RoutedEventArgs e)
        {
            // Runs synchronously on the UI thread and balances its Start call with the Stop call
            // at the end of the method.
            StartBusyIndicator();
            List<Framework> listFrameworks;
            string framewkMax = Frameworks.GetVersionFromRegistry(out listFrameworks);
            // The versions are compared as text, not as parsed version numbers. For example, "4.8"
            // against "4.6.2" differs at the third character ('8' > '6') and counts as satisfying,
            // "4.6.2" equals itself, and "4.5.1" falls to the red branch.
            if (string.Compare(framewkMax, "4.6.2") >= 0)
            {
                if (string.Compare(framewkMax, "4.6.2") >= 0)
                    imgCheckNet462.Source = _imageSources["GREEN"];
                else
                    imgCheckNet462.Source = _imageSources["YELLOW"];
                txtNet462Framework.Text = string.Format("max Version: {0}", framewkMax);
            }
            else
            {
                imgCheckNet462.Source = _imageSources["RED"];
                // On failure the required version is shown next to the one found, so the user can
                // see the gap.
                txtNet462Framework.Text = string.Format("max Version: {0}. Required: {1}", framewkMax, "4.6.2");
            }

            txtLoggingArea.Text += "Frameworks installed:\n";
            foreach (Framework fw in listFrameworks)
            {
                // Empty sub-version or service-pack values become empty strings so each line keeps
                // the same four slots. A service pack "1" is printed as "SP1".
                txtLoggingArea.Text += string.Format("{0} {1} {2} {3}\n", fw.VersionKeyName, string.IsNullOrEmpty(fw.SubVersionKeyName)?"": fw.SubVersionKeyName, fw.Name, string.IsNullOrEmpty(fw.ServicePack) ? "" : "SP"+ fw.ServicePack);
            }
            // The summary line repeats the same maximum that drove the bullet color above.
            txtLoggingArea.Text += string.Format("Maximum .NET version number found is: {0}\n", framewkMax);

            txtLoggingArea.Text += "\n";
            StopBusyIndicator();

        }

        private async void BtnCheckOpenBusinessServers_Click(object sender, RoutedEventArgs e)
        {
            // The counter increment happens on the UI thread before the background task starts.
            // The matching decrement runs after the await, so the indicator stays up for the whole
            // probe sequence.
            StartBusyIndicator();
            // The reachability probes block, so they run on a thread-pool thread. Every access to
            // controls is routed through the Dispatcher, because WPF controls may only be touched
            // on the thread that created them.
            Task task = Task.Run(() => {
                EnvironmentTypes currentTypeEnv;
                string msgError;
                if(Enum.TryParse(PreInstallationChecker.Properties.Settings.Default.CurrentEnvironment, out currentTypeEnv))
                {
                    // Both the parsing of the setting and the environment lookup happen inside the
                    // task, so each click reads the current setting.
                    Environment currentEnvironment = Environments.GetEnvironment(currentTypeEnv);

                    // Check IdentityServer
                    string completeServerUriPath = string.Format("{0}/index.html", currentEnvironment.ServerToken_UriPath);
                    // The IdentityServer probe targets index.html under the token base path: a
                    // base path P is probed as P + "/index.html".
                    bool isReachable = Environments.IsServerReachable(completeServerUriPath, out msgError);
                    // Invoke is synchronous, so this UI update reads isReachable and msgError
                    // before the next probe overwrites these captured variables. An asynchronous
                    // dispatch could show the results of a later check here.
                    this.Dispatcher.Invoke(() =>
                    {
                        if (isReachable)
                        {
                            imgCheckOBIdentityServer.Source = _imageSources["GREEN"];
                            txtOBIdentityServer.Text = string.Format("{0}", "IdentityServer reachable");
                        }
                        else
                        {
                            imgCheckOBIdentityServer.Source = _imageSources["RED"];
                            txtOBIdentityServer.Text = string.Format("{0}", "IdentityServer error");
                            txtLoggingArea.Text += string.Format("IdentityServer {0} error: {1}\n", completeServerUriPath, msgError);
                        }
                    });

                    // Check OpenBusinessServer
                    isReachable = Environments.IsServerReachable(currentEnvironment.ServerOpenBusinessUriPath, out msgError);
                    this.Dispatcher.Invoke(() =>
                    {
                        if (isReachable)
                        {
                            imgCheckOBWebApiServer.Source = _imageSources["GREEN"];
                            txtOBWebApiServer.Text = string.Format("{0}", "OpenBusinessServer reachable");
                        }
                        else
                        {
                            imgCheckOBWebApiServer.Source = _imageSources["RED"];
                            txtOBWebApiServer.Text = string.Format("{0}", "OpenBusinessServer error");
                            txtLoggingArea.Text += string.Format("OpenBusinessServer {0} error: {1}\n", currentEnvironment.ServerOpenBusinessUriPath, msgError);
                        }
                    });

                    // Check OpenBusinessBackEndServer
                    completeServerUriPath = string.Format("{0}/swagger/index.html", currentEnvironment.ServerOpenBusinessBackEndUriPath);
                    // The back end is probed at its Swagger page: base path B becomes B +
                    // "/swagger/index.html".
                    isReachable = Environments.IsServerReachable(completeServerUriPath, out msgError);
                    this.Dispatcher.Invoke(() =>
                    {
                        if (isReachable)
                        {
                            imgCheckOBBackEndWebApiServer.Source = _imageSources["GREEN"];
                            txtOBBackEndWebApiServer.Text = string.Format("{0}", "OpenBusinessBackEndServer reachable");
                        }
                        else
                        {
                            imgCheckOBBackEndWebApiServer.Source = _imageSources["RED"];
                            txtOBBackEndWebApiServer.Text = string.Format("{0}", "OpenBusinessBackEndServer error");
                            txtLoggingArea.Text += string.Format("OpenBusinessBackEndServer {0} error: {1}\n", completeServerUriPath, msgError);
                        }
                    });
                }
                else
                {
                    // An unparseable environment name means there are no addresses to probe, so
                    // the bullets are set to red and the raw setting value is logged.
                    this.Dispatcher.Invoke(() =>
                    {
                        imgCheckOBIdentityServer.Source = _imageSources["RED"];
                        imgCheckOBWebApiServer.Source = _imageSources["RED"];
                        txtLoggingArea.Text += string.Format("EnvironmentType {0} not recognize in configuration file\n", PreInstallationChecker.Properties.Settings.Default.CurrentEnvironment);
                        txtLoggingArea.Text += "\n";
                    });
                }
            });
            // Awaiting resumes on the UI thread, so StopBusyIndicator changes the counter on the
            // same thread as StartBusyIndicator.
            await task;
            StopBusyIndicator();
        }

        private async void BtnCheckDatumServers_Click(object sender, RoutedEventArgs e)
        {
            StartBusyIndicator();
            // Same background-probe pattern as the OpenBusiness check, here for the Datum
            // directory's ASMX and REST endpoints.
            Task task = Task.Run(() => {
                EnvironmentTypes currentTypeEnv;
                string msgError;
                if (Enum.TryParse(PreInstallationChecker.Properties.Settings.Default.CurrentEnvironment, out currentTypeEnv))
                {
                    Environment currentEnvironment = Environments.GetEnvironment(currentTypeEnv);

                    // Check Datum Directory in Asmx
                    bool isReachable = Environments.IsServerReachable(currentEnvironment.ServerDirectoryAsmxPath, out msgError);
                    // The synchronous Invoke keeps msgError tied to the ASMX probe before the REST
                    // probe reuses the variable.
                    this.Dispatcher.Invoke(() => {
                        if (isReachable)
                        {
                            imgCheckDatumDirectoryAsmx.Source = _imageSources["GREEN"];
                            txtDatumDirectoryAsmx.Text = string.Format("{0}", "Datum Directory reachable");
                        }
                        else
                        {
                            imgCheckDatumDirectoryAsmx.Source = _imageSources["RED"];
                            txtDatumDirectoryAsmx.Text = string.Format("{0}", "Datum Directory error");
                            txtLoggingArea.Text += string.Format("Datum Directory {0} error: {1}\n", currentEnvironment.ServerDirectoryAsmxPath, msgError);
                        }
                    });

                    // Check Datum Directory in Rest
                    isReachable = Environments.IsServerReachable(currentEnvironment.ServerDirectoryRestUriPath, out msgError);
                    this.Dispatcher.Invoke(() => {
                        if (isReachable)
                        {
                            imgCheckDatumDirectoryRest.Source = _imageSources["GREEN"];
                            txtDatumDirectoryRest.Text = string.Format("{0}", "Datum Directory_Rest reachable");
                        }
                        else
                        {
                            imgCheckDatumDirectoryRest.Source = _imageSources["RED"];
                            txtDatumDirectoryRest.Text = string.Format("{0}", "Datum Directory_Rest error");
                            txtLoggingArea.Text += string.Format("Datum Directory_Rest {0} error: {1}\n", currentEnvironment.ServerDirectoryRestUriPath, msgError);
                        }
                    });
                }
                else
                {
                    this.Dispatcher.Invoke(() => {
                        imgCheckDatumDirectoryAsmx.Source = _imageSources["RED"];
                        imgCheckDatumDirectoryRest.Source = _imageSources["RED"];
                        txtLoggingArea.Text += string.Format("EnvironmentType {0} not recognize in configuration file\n", PreInstallationChecker.Properties.Settings.Default.CurrentEnvironment);
                        txtLoggingArea.Text += "\n";
                    });
                }
            });
            await task;
            StopBusyIndicator();
        }

        private void BtnCheckOS_Click(object sender, RoutedEventArgs e)
        {
            // The OS check only reads local information and does not use the busy indicator. It
            // runs entirely on the UI thread.
            txtOS.Text = string.Format("{0}", OSVersionInfo.VersionString);

            StringBuilder sbLog = new StringBuilder(string.Empty);
            // Mapping of the result to bullets: not supported gives RED, supported but possibly
            // needing the TLS patch gives YELLOW, and anything else gives GREEN. Only the first
            // two cases add a log line.
            if (OSList.CheckOS() == OSList.OSSupportedType.OSNotSupported)
            {
                sbLog.AppendLine(string.Format("Operating System: NOT SUPPORTED!"));
                imgCheckOS.Source = _imageSources["RED"];
            }
            else if (OSList.CheckOS() == OSList.OSSupportedType.OSSupportedNeedToPatch)
            {
                sbLog.AppendLine(string.Format("Operating System: probably needed of TLS patch!"));
                imgCheckOS.Source = _imageSources["YELLOW"];
            }
            else
                imgCheckOS.Source = _imageSources["GREEN"];

            sbLog.AppendLine(string.Format("Edition = {0}", OperatingSystems.OSVersionInfo.Edition));
            // An empty service-pack string is logged as "None" so the line is never left blank.
            if (OperatingSystems.OSVersionInfo.ServicePack != string.Empty)
                sbLog.AppendLine(string.Format("Service Pack = {0}", OperatingSystems.OSVersionInfo.ServicePack));
            else
                sbLog.AppendLine("Service Pack = None");
            sbLog.AppendLine(string.Format("Version = {0}", OperatingSystems.OSVersionInfo.VersionString));
            sbLog.AppendLine(string.Format("ProcessorBits = {0}", OperatingSystems.OSVersionInfo.ProcessorBits));
            sbLog.AppendLine(string.Format("OSBits = {0}", OperatingSystems.OSVersionInfo.OSBits));
            sbLog.AppendLine(string.Format("ProgramBits = {0}", OperatingSystems.OSVersionInfo.ProgramBits));
            txtLoggingArea.Text += sbLog.ToString();
        }

        private void BtnCheckProxy_Click(object sender, RoutedEventArgs e)
        {
            StartBusyIndicator();
            // Runs netsh synchronously and parses its output. A proxy that is found is shown in
            // YELLOW as a point of attention, with the raw command output logged, while no proxy
            // is shown in GREEN.
            string stdOut = RunProcess();
            if (IsExistProxy(stdOut, out string ip, out string port))
            {
                txtProxy.Text = string.Format("Proxy URL {0}:{1}", ip, port);
                imgCheckProxy.Source = _imageSources["YELLOW"];
                txtLoggingArea.Text += stdOut;
                txtLoggingArea.Text += "\n";
            }
            else
            { 
            txtProxy.Text = string.Format("No proxy");
                imgCheckProxy.Source = _imageSources["GREEN"];
                txtLoggingArea.Text += string.Format("No proxy\n\n");
            }
            StopBusyIndicator();
        }

        private static bool IsExistProxy(string commandResult, out string ip, out string port)
        {
            // The result starts as true and is cleared only when the regex fails. In that case ip
            // and port keep their initial values, and callers must look only at the returned flag.
            bool result = true;
            ip = "000.000.000.000";
            port = "0";

            string pattern = @".*: +([a-zA-Z0-9_.+-]+):([0-9]*)";
            Regex regex = new Regex(pattern);

            // Match returns only the first hit in the whole output, so with several proxy entries
            // only the first is reported.
            Match match = regex.Match(commandResult);

            if (match.Success)
            {
                ip = match.Groups[1].Value;
                port = match.Groups[2].Value;
            }
            else
                result = false;

            return result;
        }

        private static string RunProcess()
        {
            string result;
            using (var process = CreateProcess())
            {
                process.Start();
                // Standard output is read to the end before WaitForExit. Waiting first could stall
                // if the child filled the output pipe while nobody was reading it.
                result = process.StandardOutput.ReadToEnd();
                // The using block disposes the Process after the child has exited and its output
                // has been captured.
                process.WaitForExit();
            }
            return result;
        }

        private static Process CreateProcess()
        {
            var process = new Process();
            process.StartInfo.FileName = "netsh";
            process.StartInfo.Arguments = "winhttp show proxy";
            // Redirecting standard output requires UseShellExecute to be false, so these two
            // settings must change together.
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardOutput = true;
            return process;
        }

        private async void BtnCheckUploadDownloadBusiness_Click(object sender, RoutedEventArgs e)
        {
            StartBusyIndicator();

            // Get environment
            EnvironmentTypes currentTypeEnv;
            // Unlike the probe handlers, this check stays on the UI thread. Its awaits resume
            // there, so controls and the log are updated directly.
            if (Enum.TryParse(PreInstallationChecker.Properties.Settings.Default.CurrentEnvironment, out currentTypeEnv))
            {
                // Send requestToken
                Environment currentEnvironment = Environments.GetEnvironment(currentTypeEnv);

                // A token is requested only while none is cached. If the request fails, both
                // bullets turn red and the method returns early, calling StopBusyIndicator itself
                // so the counter stays balanced.
                if(string.IsNullOrEmpty(_token))
                {
                    var tokenResponse = await SendGetAccessTokenAsync(currentEnvironment);
                    if(tokenResponse.isOkRequest)
                    {
                        _token = tokenResponse.Token;
                        txtLoggingArea.Text += "\n";
                    }
                    else
                    {
                        // if wrong returns
                        imgCheckUploadOB.Source = _imageSources["RED"];
                        imgCheckDownloadOB.Source = _imageSources["RED"];
                        StopBusyIndicator();
                        return;                        
                    }
                }

                // request uploadRequest
                var uploadResponse = await SendUploadRequestAsync(currentEnvironment);
                // Only the flag of the tuple is used. The response text returned by the upload
                // helper is ignored here.
                if (uploadResponse.isOkRequest)
                {
                    imgCheckUploadOB.Source = _imageSources["GREEN"];
                    txtUploadOB.Text = "Upload OK";
                    txtLoggingArea.Text += string.Format("CheckUpload OK\n");
                    txtLoggingArea.Text += "\n";
                }
                else
                {
                    imgCheckUploadOB.Source = _imageSources["RED"];
                    txtUploadOB.Text = "Upload file KO";
                    txtLoggingArea.Text += string.Format("Upload file KO\n");
                    txtLoggingArea.Text += "\n";
                }

                // request DownloadRequest
                var dowloadResponse = await SendDownloadRequestAsync(currentEnvironment);
                // The download is attempted even if the upload failed, so both results are always
                // reported when a token is available.
                if (dowloadResponse.isOkRequest)
                {
                    imgCheckDownloadOB.Source = _imageSources["GREEN"];
                    txtDownloadOB.Text = "Download OK";
                    txtLoggingArea.Text += string.Format("CheckDownload OK\n");
                    txtLoggingArea.Text += "\n";
                }
                else
                {
                    imgCheckDownloadOB.Source = _imageSources["RED"];
                    txtDownloadOB.Text = "Download file KO";
                    txtLoggingArea.Text += string.Format("Download file KO\n");
                    txtLoggingArea.Text += "\n";
                }
            }
            else
            {
                // Execution is already on the UI thread here, so Invoke runs the update
                // immediately.
                this.Dispatcher.Invoke(() => {
                    imgCheckUploadOB.Source = _imageSources["RED"];
                    imgCheckDownloadOB.Source = _imageSources["RED"];
                    txtLoggingArea.Text += string.Format("EnvironmentType {0} not recognize in configuration file\n", PreInstallationChecker.Properties.Settings.Default.CurrentEnvironment);
                    txtLoggingArea.Text += "\n";
                });
            }

            StopBusyIndicator();
        
        }

        /// <summary>
        /// Manage response get Token
        /// </summary>
        /// <param name="currentEnvironment"></param>
        /// <returns></returns>
        private async Task<(bool isOkRequest, string Token)> SendGetAccessTokenAsync(Environment currentEnvironment)
        {
            // The flag starts true and is cleared on a non-OK status or on any exception. Only the
            // OK branch returns the token, and every other path ends at the final (false, empty)
            // return.
            bool isOkRequest = true;
            GenericResponse responseGetToken = new GenericResponse();
            try
            {
                TokenRequestModel request = new TokenRequestModel
                {
                    Username = currentEnvironment.ServerToken_Username,
                    Password = currentEnvironment.ServerToken_Password,
                    ClientSecret = currentEnvironment.ServerToken_ClientSecret,
                    ClientName = currentEnvironment.ServerToken_ClientName,
                    ApiName = currentEnvironment.ServerToken_ApiName
                };

                // The credentials from the Environment are sent as a JSON body to base path +
                // "/api/Token".
                string parametri = JsonConvert.SerializeObject(request);
                var content = new StringContent(parametri, Encoding.UTF8, "application/json");

                string completeServerUriPath = string.Format("{0}/api/Token", currentEnvironment.ServerToken_UriPath);
                Uri uri = new Uri(completeServerUriPath);

                string msg = string.Format("Send GetAccessToken Request\n");
                txtLoggingArea.Text += msg;
                // No token is passed because this call is the one that obtains it.
                responseGetToken = await GenericHttpRequests.PostURIAsync(uri, content, null);
                if (responseGetToken.StatusCode != System.Net.HttpStatusCode.OK)
                {
                    isOkRequest = false;
                    msg = string.Format("Response GetAccessToken Token not valid {0}\n", responseGetToken.Message);
                    txtLoggingArea.Text += msg;
                }
                else
                {
                    msg = string.Format("Response GetAccessToken Request: ok {0}\n", responseGetToken.Message);
                    txtLoggingArea.Text += msg;

                    // The token is taken from the lower-case token member of the deserialized
                    // body. The reply message is logged before the body is parsed.
                    TokenResponseModel tokenResponse = JsonConvert.DeserializeObject<TokenResponseModel>(await responseGetToken.Content.ReadAsStringAsync());
                    return (isOkRequest, tokenResponse.token);
                }

            }
            catch (Exception ex)
            {
                // The messages of the exception and up to two inner exceptions are logged, and the
                // method falls through to the failure return.
                string msg = string.Format("Impossible Send GetAccessToken Request {0}\n", GenerateFullExceptionMessage(ex));
                txtLoggingArea.Text += msg;
                isOkRequest = false;
            }
            return (isOkRequest, string.Empty);
        }

        /// <summary>
        /// Manage response Upload
        /// </summary>
        /// <param name="currentEnvironment"></param>
        /// <returns></returns>
        private async Task<(bool isOkRequest, string responseText)> SendUploadRequestAsync(Environment currentEnvironment)
        {
            // Same result pattern as the token request: the flag is cleared on a non-OK status or
            // an exception. Exceptions are caught and logged rather than propagated.
            bool isOkRequest = true;
            GenericResponse responseFileUpload = new GenericResponse();
            try
            {
                // Leggo il file test da caricare
                string pathDirFileToUpload = "Files";
                string fileNameToUpload = "FileTestUpload.txt";
                // The test file is resolved from the process's current working directory, which is
                // not necessarily the executable's folder. If the file is missing, OpenRead throws
                // and the catch block logs the error.
                string fileToUpload = System.IO.Path.Combine(Directory.GetCurrentDirectory(), pathDirFileToUpload, fileNameToUpload);

                // per fornire una multipart form data
                using (var content = new MultipartFormDataContent())
                using (var fs = System.IO.File.OpenRead(fileToUpload))
                using (var streamContent = new StreamContent(fs))
                {
                    // The whole file is read into memory and re-wrapped as a byte array part. The
                    // nested using blocks dispose the form, the file stream and both contents
                    // after the request completes.
                    var fileBytes = await streamContent.ReadAsByteArrayAsync();
                    using (var fileContent = new ByteArrayContent(fileBytes))
                    {
                        fileContent.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse("multipart/form-data");
                        // The part is sent under the form field name "file" with the file's own
                        // name, which is what the back end receives as the upload.
                        content.Add(fileContent, "file", System.IO.Path.GetFileName(fileToUpload));

                        string completeServerUriPath = string.Format("{0}/api/UtilityCheck/Upload", currentEnvironment.ServerOpenBusinessBackEndUriPath);
                        Uri uri = new Uri(completeServerUriPath);
                        string msg = string.Format("Send Upload Request\n");
                        txtLoggingArea.Text += msg;
                        // The cached token is attached. If it is empty, the caller has already
                        // returned before reaching this point.
                        responseFileUpload = await GenericHttpRequests.PostURIAsync(uri, content, _token);
                    }
                }
                if (responseFileUpload.StatusCode != System.Net.HttpStatusCode.OK)
                {
                    isOkRequest = false;
                    txtLoggingArea.Text += string.Format("Response Upload Request: KO! {0}\n", responseFileUpload.Message);
                }
                else
                {
                    txtLoggingArea.Text += string.Format("Response Upload Request: ok {0}\n", responseFileUpload.Message);
                }
                // On success or on a non-OK status, the flag is returned with the response body
                // text. Callers currently read only the flag.
                return (isOkRequest, await responseFileUpload.Content.ReadAsStringAsync());
            }
            catch (Exception ex)
            {
                string msg = string.Format("Impossible Send UploadRequestAsync Request {0}\n", GenerateFullExceptionMessage(ex));
                txtLoggingArea.Text += msg;
                isOkRequest = false;
            }
            return (isOkRequest, string.Empty);
        }

        private async Task<(bool isOkRequest, string responseText)> SendDownloadRequestAsync(Environment currentEnvironment)
        {
            bool isOkRequest = true;
            GenericResponse responseFileDownload = new GenericResponse();
            try
            {
                // A fixed file name is requested from the back end and saved under the same name
                // in the user's temp folder. File.WriteAllBytes replaces any earlier copy there.
                string fileName = "result_pack_20210101000100000000.zip";
                string fileWithPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), fileName);
                string url = string.Format("{0}/api/UtilityCheck/Download?fileName={1}", currentEnvironment.ServerOpenBusinessBackEndUriPath, fileName);
                Uri uri = new Uri(url);
                string msg = string.Format("Send Download Request\n");
                txtLoggingArea.Text += msg;
                responseFileDownload = await GenericHttpRequests.GetURIAsync(uri, _token);
                txtLoggingArea.Text += string.Format("(downloaded file {0}  will be placed in {1})\n", fileName, System.IO.Path.GetTempPath());
                byte[] file = await responseFileDownload.Content.ReadAsByteArrayAsync();
                // The body is written to disk before the status code is checked. A non-OK response
                // therefore still leaves a file holding whatever body came back.
                File.WriteAllBytes(fileWithPath, file);
                if (responseFileDownload.StatusCode != System.Net.HttpStatusCode.OK)
                {
                    isOkRequest = false;
                    txtLoggingArea.Text += string.Format("Response Download Request: KO! {0}\n", responseFileDownload.Message);
                }
                else
                {
                    txtLoggingArea.Text += string.Format("Response Download Request: ok {0}\n", responseFileDownload.Message);
                }
                // The saved path is returned even when the status was not OK. The flag is what
                // tells the caller whether the download succeeded.
                return (isOkRequest, fileWithPath);

            }
            catch (Exception ex)
            {
                string msg = string.Format("Impossible Send DownloadRequestAsync Request {0}\n", GenerateFullExceptionMessage(ex));
                txtLoggingArea.Text += msg;
                isOkRequest = false;
            }
            return (isOkRequest, string.Empty);
        }

        private async void BtnCheckDicomServerPort_Click(object sender, RoutedEventArgs e)
        {
            StartBusyIndicator();
            // The TCP connection attempt blocks, so it runs on a thread-pool thread with UI
            // updates marshalled back through the Dispatcher.
            Task task = Task.Run(() => {
                EnvironmentTypes currentTypeEnv;
                string msgError;
                if (Enum.TryParse(PreInstallationChecker.Properties.Settings.Default.CurrentEnvironment, out currentTypeEnv))
                {
                    Environment currentEnvironment = Environments.GetEnvironment(currentTypeEnv);
                    string ip = currentEnvironment.DicomServer_Ip;
                    int port = currentEnvironment.DicomServer_Port;

                    // The port counts as open only if a TCP connection can be established.
                    // msgError holds the reason when it can't.
                    if(IsOpenPort(ip, port, out msgError))
                    {
                        this.Dispatcher.Invoke(() => {
                            txtDicomServerPort.Text = string.Format("Port {0} on {1} is open", port, ip);
                            imgCheckDicomServerPort.Source = _imageSources["GREEN"];
                            txtLoggingArea.Text += "\n";
                        });
                    }
                    else
                    {
                        this.Dispatcher.Invoke(() => {
                            txtDicomServerPort.Text = string.Format("Port {0} on {1} is CLOSED", port, ip);
                            imgCheckDicomServerPort.Source = _imageSources["RED"];
                            txtLoggingArea.Text += string.Format("Port {0} on {1} is CLOSED: {2}\n\n", port, ip, msgError);
                        });
                    }
                }
                else
                {
                    this.Dispatcher.Invoke(() => {
                        imgCheckDicomServerPort.Source = _imageSources["RED"];
                        txtLoggingArea.Text += string.Format("EnvironmentType {0} not recognize in configuration file\n", PreInstallationChecker.Properties.Settings.Default.CurrentEnvironment);
                        txtLoggingArea.Text += "\n";
                    });
                }
            });
            await task;
            StopBusyIndicator();
        }

        private static bool IsOpenPort(string ip, int port, out string msgError)
        {
            bool result = true;
            msgError = string.Empty;
            using (var client = new TcpClient())
            {
                try
                {
                    // Connect blocks until it connects or fails. A refused connection, a timeout
                    // or an unresolvable host all end in the catch block, which turns the
                    // exception into a false result and its message. The using block closes the
                    // connection in both cases.
                    client.Connect(ip, port);
                }
                catch (Exception ex)
                {
                    msgError = ex.Message;
                    result = false;
                }
            }
            return result;
        }

        /// <summary>
        /// Calls each check in turn with null arguments, which none of the handlers read. The
        /// synchronous checks (OS, framework, proxy) finish before the next call. Each async
        /// handler returns here at its first pending await, so the network checks overlap, and the
        /// shared busy counter keeps the indicator shown until the last one finishes.
        /// </summary>
        private void BtnCheckAll_Click(object sender, RoutedEventArgs e)
        {
            BtnCheckOS_Click(null, null);
            BtnCheckFramework_Click(null, null);
            BtnCheckOpenBusinessServers_Click(null, null);
            BtnCheckDatumServers_Click(null, null);
            BtnCheckProxy_Click(null, null);
            BtnCheckUploadDownloadBusiness_Click(null, null);
            BtnCheckDicomServerPort_Click(null, null);
        }
        #endregion

        #region General Methods

        private string GenerateFullExceptionMessage(Exception ex)
        {
            // Joins the messages of at most three levels with newlines. For example, outer "A",
            // inner "B" and inner-inner "C" give "A\nB\nC", and any deeper exception is left out.
            string msg = ex.Message;
            if (ex.InnerException != null)
            {
                msg += string.Format("\n{0}", ex.InnerException.Message);
                if (ex.InnerException.InnerException != null)
                {
                    msg += string.Format("\n{0}", ex.InnerException.InnerException.Message);
                }
            }
            return msg;
        }

        private void StartBusyIndicator()
        {
            // The indicator is shown only on the 0 to 1 transition. For example, with two checks
            // running the counter goes 0→1 (shown) and 1→2; the first stop brings it to 1 and the
            // indicator stays, and only the second stop (1→0) hides it. The counter isn't
            // synchronized, so both methods must be called on the UI thread.
            if (_busyIndicatorInstance == 0)
                busyInd.IsBusy = true;
            _busyIndicatorInstance++;
        }

        private void StopBusyIndicator()
        {
            _busyIndicatorInstance--;

            if (_busyIndicatorInstance == 0)
                busyInd.IsBusy = false;
        }

        private void CheckFirstInstallation()
        {
            // Get installation from Registry
            string agentFolderInstallation = PackageLoader.LoadAgentFolderInstallation();
            // A null or empty folder from the loader is treated as "not installed". Any other
            // value is shown with the version read from the folder's Agent.exe, which may be
            // empty.
            if (!string.IsNullOrEmpty(agentFolderInstallation))
            {
                txtAlreadyAgentInstalled.Text = "Agent already installed: version " + GetVersion(agentFolderInstallation);

            }
            else
                txtAlreadyAgentInstalled.Text = "Agent not installed";

        }

        private string GetVersion(string agentFolderInstallation)
        {
            string versionPackage = string.Empty;

            // Manage with dynamic installation or static installation 
            DirectoryInfo dirInfo = new DirectoryInfo(agentFolderInstallation);
            // For a folder such as C:\Apps\Agent, dirName is "Agent" and the parent is C:\Apps.
            // The lookup below then lists the parent's subfolders matching "Agent".
            string dirName = dirInfo.Name;
            DirectoryInfo parentDirInfo = dirInfo.Parent;

            string filter = string.Format("{0}", dirName);
            // A root folder has no parent, so it is used directly. Otherwise the folder is looked
            // up in its parent by name, and an empty result means the folder is not there.
            DirectoryInfo[] dirsApp = parentDirInfo == null ? new[] { dirInfo } : parentDirInfo.GetDirectories(filter);

            // The version is read only if a matching folder exists and contains Agent.exe.
            // Otherwise the method returns an empty string and the caller shows "version " with
            // nothing after it.
            if (dirsApp.Length > 0 && File.Exists(Path.Combine(dirsApp[0].FullName, "Agent.exe")))
            {
                DirectoryInfo dirInfoApp = dirsApp[0];
                FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(Path.Combine(dirInfoApp.FullName, "Agent.exe"));
                // FileVersion is the version resource stamped in Agent.exe, not the product
                // version.
                versionPackage = versionInfo.FileVersion;
            }
            return versionPackage;
        }

        #endregion
    }
}
