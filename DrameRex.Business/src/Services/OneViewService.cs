using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using DrameRex.Domain;
using DrameRex.Domain.DataContract;
using DrameRex.Domain.Enums;
using Newtonsoft.Json;
using System.Security;
using System.Runtime.InteropServices;
using System;
using System.Text;
using Common.Logging;

namespace DrameRex.Business.Services
{
    /// <summary>
    /// Keeps login state between calls. GenerateToken has to succeed before DownloadCustomersData
    /// or GetNebulaUserToken, because both read the stored access token.
    /// </summary>
    public class OneViewService : IOneViewService
    {
        private OneViewToken OneViewToken { get; set; }
        /// <summary>
        /// Set from a 428 reply. Its token is sent back with the user's code on the next
        /// GenerateToken call.
        /// </summary>
        private OneViewToken2FA OneViewToken2FA { get; set; }
        private string Username { get; set; }
        /// <summary>
        /// Kept so that an expired access token can be regenerated without asking the user again.
        /// </summary>
        private SecureString Password { get; set; }
        private string TwoFACode { get; set; }
        private static readonly ILog Logger = LogManager.GetLogger("OneViewService");

        private readonly CancellationToken cancelToken;
        private readonly INebulaCommunication nebulaCommunication;

        public string BaseUri { get; set; } = "https://api-rmm.example";

        public OneViewService(CancellationToken cancelToken, INebulaCommunication nebulaCommunication)
        {
            this.cancelToken = cancelToken;
            this.nebulaCommunication = nebulaCommunication;
        }

        public WebProxy ProxySettings { get; set; }

        public List<OneViewCustomer> Customers { get; set; }

        public OneViewNebulaLogin NebulaLoginInfo { get; set; }

        /// <summary>
        /// Generates an access token using the specified user credentials and token.
        /// </summary>
        /// <param name="userName">User name to access OneView.</param>
        /// <param name="password">Secure password to access OneView.</param>
        /// <param name="twoFACode">The two-factor temporary access code.</param>
        /// <returns>
        /// OneViewLoginStatus enum to indicate if the token has been successfully generated or not,
        /// or if a requirement for two-factor has been made.
        /// </returns>
        public async Task<OneViewLoginStatus> GenerateToken(string userName, SecureString password, string twoFACode)
        {
            // Flow: the first call goes to the normal endpoint. A 428 reply stores the challenge
            // and returns Require2FA, and the caller then calls again with the code, which goes
            // to the mfa endpoint.
            this.Username = userName;
            this.Password = password;
            this.TwoFACode = twoFACode;

            try
            {
                // Need to encode the userName to base64 in order to fit with the OneView API endpoint.
                var base64Username = Convert.ToBase64String(Encoding.ASCII.GetBytes(userName));

                // Each call builds its own client and handler, so a change to ProxySettings takes
                // effect on the next call.
                using (var client = new HttpClient(GetHttpClientHandler()))
                {
                    client.BaseAddress = new System.Uri(this.BaseUri);
                    client.DefaultRequestHeaders.Add("Accept", "application/json");
                    client.DefaultRequestHeaders.Add("Authentication", "Basic " + GetBase64Password(password));
                    string responseBody = string.Empty;

                    HttpResponseMessage response;
                    // A code given with no stored challenge goes to the normal endpoint, and the
                    // code is not sent.
                    if (!string.IsNullOrEmpty(TwoFACode) && OneViewToken2FA != null)
                    {
                        // 2FA Endpoint
                        var httpContent = new StringContent("token=" + Uri.EscapeDataString(OneViewToken2FA.Payload.Token) + "&userCode=" + Uri.EscapeDataString(TwoFACode),
                            Encoding.UTF8, "application/x-www-form-urlencoded");
                        response = await client.PostAsync("api/v1/user/token/mfa/generate/" + base64Username,
                            httpContent);
                    }
                    else
                    {
                        // Normal Endpoint
                        response = await client.GetAsync("api/v1/user/token/generate/" + base64Username);
                    }

                    // The service answers 428 when two-factor is required. HttpStatusCode in .NET
                    // Framework has no named member for 428.
                    if ((HttpStatusCode)428 == response.StatusCode)
                    {
                        responseBody = response.Content.ReadAsStringAsync().Result;
                        OneViewToken2FA = JsonConvert.DeserializeObject<OneViewToken2FA>(responseBody);
                        // Return require TwoFA login status enum.
                        return OneViewLoginStatus.Require2FA;
                    }
                    else if (response.IsSuccessStatusCode)
                    {
                        responseBody = response.Content.ReadAsStringAsync().Result;
                        OneViewToken = JsonConvert.DeserializeObject<OneViewToken>(responseBody);
                        // A successful reply whose access token is empty still counts as Error.
                        if (!string.IsNullOrWhiteSpace(OneViewToken.Payload.AccessToken))
                        {
                            // Return success login status enum
                            return OneViewLoginStatus.Complete;
                        }
                        else
                        {
                            Logger.Error($"Invalid access token.\nRequestUri: {response.RequestMessage.RequestUri}\nResponse: {response.ReasonPhrase}");
                            return OneViewLoginStatus.Error;
                        }
                    }
                    else
                    {
                        Logger.Error($"Failed to generate user token.\nRequestUri: {response.RequestMessage.RequestUri}\nResponse: {response.ReasonPhrase}");
                        return OneViewLoginStatus.Error;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, including network and JSON errors, is logged and reported as
                // Error instead of being thrown.
                Logger.Error($"Failed to generate user token.\n{ex}");
                return OneViewLoginStatus.Error;
            }
        }

        /// <summary>
        /// Downloads a list of OneView customers with site and device ID.
        /// </summary>
        /// <returns><c>true</c>, if customer data was downloaded, <c>false</c> otherwise.</returns>
        public async Task<bool> DownloadCustomersData()
        {
            try
            {
                using (var client = new HttpClient(GetHttpClientHandler()))
                {
                    client.BaseAddress = new Uri(this.BaseUri);
                    client.DefaultRequestHeaders.Add("Accept", "application/json");
                    // If no token has been generated yet, this throws; the exception is caught
                    // below and the method returns false.
                    client.DefaultRequestHeaders.Add("Authorization", "Bearer " + OneViewToken.Payload.AccessToken);

                    HttpResponseMessage response = await client.GetAsync("api/v1/customers").ConfigureAwait(false);

                    if (response.IsSuccessStatusCode)
                    {
                        var responseBody = response.Content.ReadAsStringAsync().Result;
                        var oneViewCustomer = JsonConvert.DeserializeObject<OneViewSite>(responseBody);
                        // This is null when the body has no customers, so the method returns
                        // false.
                        Customers = oneViewCustomer?.Customers;

                        return Customers != null;
                    }
                    else
                    {
                        Logger.Error($"Failed to download sites.\nRequestUri: {response.RequestMessage.RequestUri}\nResponse: {response.ReasonPhrase}");
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                return false;
            }
        }

        /// <summary>
        /// Gets the nebula user token, enabling access to the Nebula communicator.
        /// </summary>
        /// <param name="customerId">OneView customer ID.</param>
        /// <returns>bool</returns>
        public async Task<bool> GetNebulaUserToken(string customerId)
        {
            try
            {
                // Expiry is checked before each request. An expired token is regenerated with the
                // stored credentials and no two-factor code.
                if (IsAccessTokenExpired())
                {
                    Logger.Info("Access token has expired. Retrying to re-generate the user token.");

                    // The empty code sends this to the normal endpoint. Only Error stops here;
                    // Require2FA continues with the current token.
                    var result = await GenerateToken(Username, Password, String.Empty);
                    if (result == OneViewLoginStatus.Error)
                    {
                        Logger.Error("Failed to refresh the expired access token. Logging out...");
                        return false;
                    }
                }

                using (var client = new HttpClient(GetHttpClientHandler()))
                {
                    client.BaseAddress = new System.Uri(this.BaseUri);
                    client.DefaultRequestHeaders.Add("Accept", "application/json");
                    client.DefaultRequestHeaders.Add("Authorization", "Bearer " + OneViewToken.Payload.AccessToken);
                    HttpResponseMessage response = await client.GetAsync("api/v1/nebula/getSiteUserToken/" + customerId);

                    if (response.IsSuccessStatusCode)
                    {
                        var responseBody = response.Content.ReadAsStringAsync().Result;
                        NebulaLoginInfo = JsonConvert.DeserializeObject<OneViewNebulaLogin>(responseBody);
                        nebulaCommunication.SetAuthTokens(NebulaLoginInfo.Tokens);

                        return NebulaLoginInfo != null;
                    }

                    Logger.Error($"Failed to get user token.\nRequestUri: {response.RequestMessage.RequestUri}\nResponse: {response.ReasonPhrase}");
                    return false;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                return false;
            }
        }

        /// <summary>
        /// Gets the username of the logged in user.
        /// </summary>
        /// <returns>User name.</returns>
        public string GetLoggedInUser()
        {
            try
            {
                // The id token is a JWT. Its middle segment holds the base64 JSON claims that
                // include the name.
                var idToken = OneViewToken.Payload.IdToken;
                string[] parts = idToken.Split('.');

                // Make sure the base64 encoding string has 4 string alignment with appropriate padding chars.
                if (parts.Length == 3)
                {
                    // The segment is padded to a multiple of 4. For example, a 22-character
                    // segment has 22 % 4 = 2, so "==" is added to make 24.
                    int mod4 = parts[1].Length % 4;
                    if (mod4 > 0)
                    {
                        parts[1] += new string('=', 4 - mod4);
                    }

                    // Decode the id token in UTF-8 byte format, this is in the middle (of 3) of the parts of a JWT token.
                    byte[] data = Convert.FromBase64String(parts[1]);
                    var jsonPayloadString = Encoding.UTF8.GetString(data);
                    var oneViewIdToken = JsonConvert.DeserializeObject<OneViewIdToken>(jsonPayloadString);
                    
                    return oneViewIdToken?.Name;
                }

                // Returns null when the token does not have exactly three parts, or, through the
                // catch, when it cannot be decoded.
                return null;
            }
            catch (Exception ex)
            {
                Logger.Warn($"Could not extract the user from id token.\nReason: {ex}");
                return null;
            }
        }

        /// <summary>
        /// Determines if the access token is expired.
        /// True if the access token is expired.False
        /// </summary>
        /// <returns><c>true</c> if is access token expired; otherwise, <c>false</c>.</returns>
        private bool IsAccessTokenExpired()
        {
            try
            {
                // A token that cannot be read, or that lacks three parts, counts as expired, and
                // GetNebulaUserToken then regenerates it.
                var accessToken = OneViewToken.Payload.AccessToken;
                string[] parts = accessToken.Split('.');

                // Make sure the base64 encoding string has 4 string alignment with appropriate padding chars.
                if (parts.Length == 3)
                {
                    int mod4 = parts[1].Length % 4;
                    if (mod4 > 0)
                    {
                        parts[1] += new string('=', 4 - mod4);
                    }

                    // Decode the access token in UTF-8 byte format, this is in the middle (of 3) parts of a JWT token.
                    byte[] data = Convert.FromBase64String(parts[1]);
                    var jsonPayloadString = Encoding.UTF8.GetString(data);
                    var oneViewAccessToken = JsonConvert.DeserializeObject<OneViewAccessToken>(jsonPayloadString);
                    var currentTime = GetCurrentUnixTime();

                    // ExpirationTime is compared with whole seconds since 1970 UTC. A token
                    // expiring exactly at the current second counts as expired.
                    if (oneViewAccessToken.ExpirationTime > currentTime)
                    {
                        return false;
                    }

                    return true;
                }
                // Consider has expired.
                return true;
            }
            catch (Exception ex)
            {
                Logger.Warn($"Could not extract the expiration time from the access token.\nReason: {ex}");
                // Consider has expired.
                return true;
            }
        }

        #region Tools

        /// <summary>
        /// Gets a base64 encoded password.
        /// </summary>
        /// <param name="secureString">.NET framework secure password string type.</param>
        /// <returns>Base64 encoded string.</returns>
        private string GetBase64Password(SecureString secureString)
        {
            // The SecureString is turned into plain text only for the encoding. The unmanaged copy
            // is released in finally through ZeroFreeGlobalAllocUnicode, which zeroes it before
            // freeing.
            var valuePtr = IntPtr.Zero;
            var generalPassword = String.Empty;
            var handle = GCHandle.Alloc(generalPassword, GCHandleType.Pinned);

            try
            {
                valuePtr = Marshal.SecureStringToGlobalAllocUnicode(secureString);
                generalPassword = Marshal.PtrToStringUni(valuePtr);

                return Convert.ToBase64String(Encoding.ASCII.GetBytes(generalPassword));
            }
            finally
            {
                Marshal.Copy(new byte[generalPassword.Length], 0, valuePtr, generalPassword.Length);
                generalPassword = null;
                handle.Free();
                Marshal.ZeroFreeGlobalAllocUnicode(valuePtr);
            }
        }

        /// <summary>
        /// Gets the HTTP handler for setting up HttpClient connection.
        /// </summary>
        /// <returns>HttpClientHandler</returns>
        private HttpClientHandler GetHttpClientHandler()
        {
            // A new handler is built per client. A proxy is set only when ProxySettings is given;
            // otherwise the handler's default proxy behaviour applies.
            var handler = new HttpClientHandler();
            if (this.ProxySettings != null)
            {
                handler.Proxy = this.ProxySettings;
            }

            return handler;
        }

        /// <summary>
        /// Gets the current unix time.
        /// </summary>
        /// <returns>UTC number of seconds.</returns>
        private long GetCurrentUnixTime()
        {
            var currentDateTime = DateTime.UtcNow;
            var epoch = new DateTime(1970, 1, 1);

            // The value is truncated to whole seconds, so 1.9 seconds past the epoch gives 1.
            return (long)(currentDateTime - epoch).TotalSeconds;
        }
        #endregion
    }
}
