using Meziantou.Framework.Win32;
using Serilog;
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.DependencyInjection;
using EasySetup.Utils;
using EasySetup.Localization;
using CredentialPersistence = Meziantou.Framework.Win32.CredentialPersistence;

namespace EasySetup.Services
{
    public static class NetworkService
    {
        /// <summary>
        /// Built once, when the class is first used, so it carries whatever server login the data
        /// service held at that moment.
        /// </summary>
        private static readonly HttpClientHandler _defaultHttpClientHandler = GetDefaultHttpClientHandler();
        private static HttpClientHandler _httpClientHandler;
        /// <summary>
        /// Starts true so that a reset before any proxy prompt clears the cached handler.
        /// </summary>
        private static bool _isProxyPopupCancelled = true;

        private static readonly string APPLICATION_NAME = "EasySetupTool";

        public static bool TryResetProxy()
        {
            // A reset is allowed only while no proxy login is in use; once a working proxy login
            // is cached it is kept.
            if (_isProxyPopupCancelled)
            {
                _httpClientHandler = null;
                return true;
            }
            return false;
        }

        /*
         * Sets the HttpClientHandler which contains the expected authentication to be sent
         *  to the external tool server and the m4d server. 
         */
        public static async Task<HttpClientHandler> GetHttpClientHandler(string url)
        {
            //Check if http client was already initialized
            if (_httpClientHandler != null)
            {
                // The first handler chosen is reused for every later url, whatever host that url
                // names.
                return _httpClientHandler;
            }

            //Check for direct connection
            if (await CheckIfCanConnect(url, _defaultHttpClientHandler).ConfigureAwait(false))
            {
                _httpClientHandler = _defaultHttpClientHandler;
                return _httpClientHandler;
            }

            var targetUri = new Uri(url);

            var proxyAddressForThisUri = WebRequest.GetSystemWebProxy().GetProxy(targetUri);

            // No proxy detected
            if (proxyAddressForThisUri == targetUri || proxyAddressForThisUri == null)
            {
                _httpClientHandler = _defaultHttpClientHandler;
            }
            else
            {
                // for proxy with credentials
                var credential = await GetProxyCredentials();
                if (credential == null)
                {
                    _isProxyPopupCancelled = true;
                    _httpClientHandler = _defaultHttpClientHandler;
                    return _httpClientHandler;
                }

                _isProxyPopupCancelled = false;
                ServicePointManager.DefaultConnectionLimit = 1000;
                // A fresh handler is built so the proxy is never attached to the shared default
                // handler.
                _httpClientHandler = GetDefaultHttpClientHandler();
                _httpClientHandler.Proxy = new WebProxy(proxyAddressForThisUri)
                {
                    //Get network credentials to send with request
                    Credentials = new NetworkCredential()
                    {
                        UserName = credential.UserName,
                        Password = credential.Password
                    }
                };

                // Still getting 407, or failing to connect at all, means the login did not work.
                if (!await CheckIfCanConnect(url, _httpClientHandler).ConfigureAwait(false))
                {
                    _httpClientHandler = null;
                    try
                    {
                        // The saved login is removed so the retry below prompts again instead of
                        // reusing it; the catch covers the case where nothing was saved.
                        CredentialManager.DeleteCredential(APPLICATION_NAME);
                    }
                    catch
                    {
                        Log.Debug("No saved proxy credentials.");
                    }

                    MessagingUtil.ShowMessage(Resource.INVALID_PROXY_LOGIN);

                    // Recurses until a login works or the user cancels the prompt.
                    return await GetHttpClientHandler(url);
                }
            }

            return _httpClientHandler;
        }

        /*
         * Returns the HttpClient that contains the expected authentication to be sent
         *  to the external tool server and the m4d server 
         */
        public static async Task<HttpClient> GetHttpClient(string url)
        {
            var handler = await GetHttpClientHandler(url);
            // Callers may dispose this client; the shared handler stays usable.
            if (handler == null) handler = _defaultHttpClientHandler;
            // The client does not own the handler; disposing the client leaves the cached handler alive.
            var client = new HttpClient(handler, false);

            return client;
        }

        /*
         * Prompts the user to enter their network credentials
         * If user has previously entered credentials, it will retrieve them instead 
         */
        private static async Task<Credential> GetProxyCredentials()
        {
            Log.Information("Asking for proxy credentials");

            // A stored login is returned without prompting, so a bad stored login is only dropped
            // after a failed connection check.
            var savedCredential = CredentialManager.ReadCredential(APPLICATION_NAME);
            if (savedCredential != null)
            {
                return savedCredential;
            }

            try
            {
                //make sure the window is focused so that the prompt appears
                await Task.Delay(300);

                var creds = CredentialManager.PromptForCredentials(
                    Process.GetCurrentProcess().MainWindowHandle, null, Resource.ENTER_PROXY_CREDENTIALS, null,
                    CredentialSaveOption.Selected);

                if (creds != null)
                {
                    // The login is persisted only if the user ticked the save option; otherwise it
                    // lasts for this run only.
                    if (creds.CredentialSaved == CredentialSaveOption.Selected)
                    {
                        CredentialManager.WriteCredential(APPLICATION_NAME, creds.UserName, creds.Password,
                            CredentialPersistence.LocalMachine);
                    }

                    Log.Information("Proxy credentials set successfully");
                    // The returned object is rebuilt under the application's target name, matching
                    // what a saved login would read back as.
                    return new Credential(CredentialType.Generic, APPLICATION_NAME, creds.UserName, creds.Password, "");
                }

                Log.Information("Failed to set proxy credentials: no credentials supplied");
            }
            catch (Exception e)
            {
                Log.Information(e, "Failed to set proxy credentials");
            }

            return null;
        }


        /*
         *  Returns a default HttpClientHandler with credentials if needed
         */
        private static HttpClientHandler GetDefaultHttpClientHandler()
        {
            var httpClientHandler = new HttpClientHandler
            {
                MaxConnectionsPerServer = 50
            };
            try
            {
                // Any failure here, such as no registered data service or no server, yields a
                // handler without server credentials.
                var baseDataService = Ioc.Default.GetService<BaseDataService>();

                // if the server is password-protected, then we need to make sure we set
                // the client handler credentials appropriately
                if (!string.IsNullOrEmpty(baseDataService.Server.Username))
                {
                    httpClientHandler.Credentials = new NetworkCredential(
                        baseDataService.Server.Username,
                        baseDataService.Server.Password);
                }
            }
            catch
            {
                return httpClientHandler;
            }

            return httpClientHandler;
        }

        private static async Task<bool> CheckIfCanConnect(string url, HttpClientHandler handler)
        {
            try
            {
                var client = new HttpClient(handler);
                var response = await client.GetAsync(url).ConfigureAwait(false);
                Log.Debug($"Response is {response.StatusCode}");
                // Only proxy-authentication failure is treated as "cannot connect"; every other
                // status counts as reachable.
                return response.StatusCode != HttpStatusCode.ProxyAuthenticationRequired;
            }
            catch (Exception e)
            {
                Log.Error($"Unable to connect to URL: {e}");
                return false;
            }
        }
    }
}
