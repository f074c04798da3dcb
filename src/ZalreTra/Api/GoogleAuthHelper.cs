/*
 * Authenticates a user with Google OAuth 2.0 for calendar access plus a second feed scope, and
 * wraps the resulting credential in a client-service initializer. Authenticate builds client
 * secrets from two static properties and resets the process-wide default web proxy. It then hands
 * the secrets, scopes, user key and the caller's IDataStore to GoogleWebAuthorizationBroker, which
 * reads and saves tokens through that store. The proxy step changes WebRequest.DefaultWebProxy for
 * the whole process.
 */
#pragma warning disable 108

using System.Net;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Calendar.v3;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using System.Threading;
using System.Threading.Tasks;

namespace ZalreTra.Api
{
    internal class GoogleAuthHelper
    {
        // Auth first then create the service
        internal async Task<BaseClientService.Initializer> Authenticate(string initEmail, CancellationToken cancellationToken, IDataStore memoryStore)
        {
            string[] scopes = new string[] {
                                CalendarService.Scope.Calendar,
                                @"https://www.google.com/m8/feeds",
                        };

            var clientSecret = GetClientSecrets();
            SetDefaultProxy();
            // initEmail is the user key the broker passes to memoryStore, so tokens are looked up
            // and saved under that key.
            var credential = await GoogleWebAuthorizationBroker.AuthorizeAsync(clientSecret, scopes, initEmail, cancellationToken, memoryStore);

            var initializer = new BaseClientService.Initializer()
            {
                HttpClientInitializer = credential,
                ApplicationName = "AldeMex Test"
            };

            return initializer;
        }

        private static ClientSecrets GetClientSecrets()
        {
            return new ClientSecrets
            {
                ClientId = ClientId,
                ClientSecret = ClientSecret
            };
        }
        public static string ClientSecret
        {
            get { return "YOUR_CLIENT_SECRET"; }
        }

        public static string ClientId
        {
            get { return "YOUR_CLIENT_ID.apps.googleusercontent.com"; }
        }

        /// <summary>
        /// Holds the first default proxy seen, so later calls restore it instead of keeping
        /// whatever the fallbacks installed.
        /// </summary>
        IWebProxy _initProxy = null;

        public void SetDefaultProxy()
        {
            if (_initProxy == null)
                _initProxy = WebRequest.DefaultWebProxy;
            WebRequest.DefaultWebProxy = _initProxy;

            // Falls back to the system proxy, then to an empty WebProxy, so the proxy is non-null
            // before its Credentials are set below; a null proxy there would throw
            // NullReferenceException.
            if (WebRequest.DefaultWebProxy == null)
                WebRequest.DefaultWebProxy = WebRequest.GetSystemWebProxy();
            if (WebRequest.DefaultWebProxy == null)
                WebRequest.DefaultWebProxy = new WebProxy();

            // Authenticates to the proxy with the credentials of the current security context.
            WebRequest.DefaultWebProxy.Credentials = CredentialCache.DefaultCredentials;

        }

    }
}
