using Meziantou.Framework.Win32;
using Serilog;
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using DriverDistributor.Localization;
using CredentialPersistence = Meziantou.Framework.Win32.CredentialPersistence;

namespace DriverDistributor.Common.Services
{
    /// <summary>
    /// Hands out HTTP clients that reach the library directly or through the system proxy, asking
    /// for the proxy login when needed (kept in the Windows Credential Manager), as EasySetup's
    /// NetworkService does.
    /// </summary>
    public static class NetworkService
    {
        private static readonly HttpClientHandler _defaultHttpClientHandler = GetDefaultHttpClientHandler();
        private static HttpClientHandler _httpClientHandler;
        /// <summary>
        /// Starts true so that a reset before any proxy prompt clears the cached handler.
        /// </summary>
        private static bool _isProxyPopupCancelled = true;

        private static readonly string APPLICATION_NAME = "DriverDistributorCreator";

        public static bool TryResetProxy()
        {
            // A reset is allowed only while no proxy login is in use.
            if (_isProxyPopupCancelled)
            {
                _httpClientHandler = null;
                return true;
            }
            return false;
        }

        public static async Task<HttpClientHandler> GetHttpClientHandler(string url)
        {
            if (_httpClientHandler != null)
            {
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
                var credential = await GetProxyCredentials();
                if (credential == null)
                {
                    _isProxyPopupCancelled = true;
                    _httpClientHandler = _defaultHttpClientHandler;
                    return _httpClientHandler;
                }

                _isProxyPopupCancelled = false;
                _httpClientHandler = GetDefaultHttpClientHandler();
                _httpClientHandler.Proxy = new WebProxy(proxyAddressForThisUri)
                {
                    Credentials = new NetworkCredential()
                    {
                        UserName = credential.UserName,
                        Password = credential.Password
                    }
                };

                // Still failing means the login did not work: it is forgotten and asked again.
                if (!await CheckIfCanConnect(url, _httpClientHandler).ConfigureAwait(false))
                {
                    _httpClientHandler = null;
                    try
                    {
                        CredentialManager.DeleteCredential(APPLICATION_NAME);
                    }
                    catch
                    {
                        Log.Debug("No saved proxy credentials.");
                    }

                    MessagingUtility.ShowMessage(Resource.INVALID_PROXY_LOGIN);

                    return await GetHttpClientHandler(url);
                }
            }

            return _httpClientHandler;
        }

        /// <summary>
        /// The client does not own the shared handler, so callers may dispose it.
        /// </summary>
        public static async Task<HttpClient> GetHttpClient(string url)
        {
            var handler = await GetHttpClientHandler(url);
            if (handler == null) handler = _defaultHttpClientHandler;
            return new HttpClient(handler, false);
        }

        private static async Task<Credential> GetProxyCredentials()
        {
            Log.Information("Asking for proxy credentials");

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
                    if (creds.CredentialSaved == CredentialSaveOption.Selected)
                    {
                        CredentialManager.WriteCredential(APPLICATION_NAME, creds.UserName, creds.Password,
                            CredentialPersistence.LocalMachine);
                    }

                    Log.Information("Proxy credentials set successfully");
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

        private static HttpClientHandler GetDefaultHttpClientHandler()
        {
            return new HttpClientHandler
            {
                MaxConnectionsPerServer = 50
            };
        }

        /// <summary>
        /// Only proxy-authentication failure and no answer at all count as "cannot connect".
        /// </summary>
        private static async Task<bool> CheckIfCanConnect(string url, HttpClientHandler handler)
        {
            try
            {
                var client = new HttpClient(handler, false);
                var response = await client.GetAsync(url).ConfigureAwait(false);
                Log.Debug($"Response is {response.StatusCode}");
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
