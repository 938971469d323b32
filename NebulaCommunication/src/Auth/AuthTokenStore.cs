using System;
using System.Collections.Generic;
using Common.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using NebulaCommunication.Contract;

namespace NebulaCommunication.Auth
{
    /// <summary>
    /// Stores authentication and refresh tokens both in memory and in a configurable store
    /// </summary>
    public class AuthTokenStore
    {
        #region Constants

        /// <summary>
        /// The key Access token information will be stored in
        /// </summary>
        public const string Jwt = "Jwt";

        /// <summary>
        /// The key the expiration time for the access token will be stored in
        /// </summary>
        public const string JwtExpires = "JwtExpires";

        /// <summary>
        /// The key the refresh token information will be stored in
        /// </summary>
        public const string JwtRefresh = "JwtRefresh";

        /// <summary>
        /// The key the expiration time for the refresh token will be stored in
        /// </summary>
        public const string JwtRefreshExpires = "JwtRefreshExpires";

        #endregion

        #region Private Fields

        /// <summary>
        /// Static, so all store instances share one lock. The lock is reentrant on one thread,
        /// which SetTokens relies on when it calls SaveSettings.
        /// </summary>
        private static object syncObject = new object();
        private static readonly ILog logger = LogManager.GetLogger(nameof(AuthTokenStore));

        private APIToken authToken;
        private APIToken refreshToken;
        /// <summary>
        /// When false, tokens live in memory only: Init loads nothing and SetTokens saves nothing.
        /// </summary>
        private readonly bool persist;

        /// <summary>
        /// The settings store
        /// </summary>
        private readonly IAuthTokenSettingsStore store;

        #endregion

        #region Public Events

        /// <summary>
        /// Delegate for when the tokens change, we will save to the property store
        /// and we expose it so outside listeners can watch as well
        /// </summary>
        public event EventHandler TokensChanged;

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets the Auth token
        /// </summary>
        /// <value>The Auth token after aquiring lock</value>
        public APIToken AuthToken
        {
            get
            {
                lock (syncObject)
                {
                    return authToken;
                }
            }
        }


        /// <summary>
        /// Gets the refresh token
        /// </summary>
        /// <value>The refresh token</value>
        public APIToken RefreshToken
        {
            get
            {
                lock (syncObject)
                {
                    return refreshToken;
                }
            }
        }
        #endregion  
        #region Constructor
        /// <summary>
        /// Initializes a new instance of the <see cref="T:NebulaCommunication.Auth.AuthTokenStore"/> class.
        /// </summary>
        /// <param name="persist">If set to <c>true</c> persist.</param>
        /// <param name="settingsStore">Settings store.</param>
        public AuthTokenStore(bool persist = true, IAuthTokenSettingsStore settingsStore = null)
        {
            this.persist = persist;
            if (settingsStore != null)
            {
                store = settingsStore;
            }
            else
            {
                // The default store writes into the application's .config file.
                store = new AppConfigAuthTokenSettingsStore();
            }
        }

        /// <summary>
        /// Initializes this instance. This will load tokens from the settings store
        /// </summary>
        public void Init()
        {
            // Must be called to pick up persisted tokens; the constructor doesn't load them.
            if (persist)
            {
                LoadSettings();
            }
        }

        /// <summary>
        /// Load the settings from the configured store
        /// </summary>
        private void LoadSettings()
        {
            // A failing Load is logged and swallowed, and the store then has no tokens.
            try
            {
                lock (syncObject)
                {
                    // Restore the persisted settings
                    Dictionary<string, string> settings = store.Load();

                    // Without a stored access token both tokens stay null, even if a refresh token
                    // is stored.
                    settings.TryGetValue(Jwt, out string token);
                    if (!string.IsNullOrEmpty(token))
                    {
                        DateTime expiration = DateTime.MinValue;
                        settings.TryGetValue(JwtExpires, out string tokenExp);
                        // A missing or unparsable date leaves MinValue, giving the token the
                        // earliest possible expiry.
                        DateTime.TryParse(tokenExp, out expiration);
                        authToken = new APIToken { Token = token, Expiration = expiration };

                        settings.TryGetValue(JwtRefresh, out token);
                        settings.TryGetValue(JwtRefreshExpires, out string refreshTokenExp);
                        // expiration is reused, but TryParse overwrites it even on failure, so the
                        // refresh token never inherits the access token's date.
                        DateTime.TryParse(refreshTokenExp, out expiration);
                        refreshToken = new APIToken { Token = token, Expiration = expiration };
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error("Error loading settings", ex);
            }
        }
        #endregion
   
        #region Public Methods

        /// <summary>
        /// Set the tokens
        /// </summary>
        /// <param name="tokens">Tokens.</param>
        public void SetTokens(APITokens tokens)
        {
            // Null is rejected before the try, so this exception reaches the caller; later errors
            // do not.
            if(tokens == null)
            {
                logger.Error("Error setting tokens ... tokens provided are null");
                throw new ArgumentNullException(nameof(tokens));
            }
            try
            {
                lock (syncObject)
                {
                    authToken = tokens.AuthToken;
                    refreshToken = tokens.RefreshToken;
                    if(persist)
                    {
                        SaveSettings();
                    }
                    // Raised while the lock is held: handlers on other threads that read the
                    // tokens block until this returns.
                    TokensChanged?.Invoke(this, EventArgs.Empty);
                }
            }
            catch (Exception ex)
            {
                // Exceptions thrown by TokensChanged listeners end up here too and are only
                // logged.
                logger.Error("Error setting tokens", ex);
            }
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Saves the current in memory tokens to the configured store
        /// </summary>
        private void SaveSettings()
        {
            try
            {
                lock (syncObject)
                {
                    // Loads first so keys other than these four are written back unchanged.
                    Dictionary<string, string> settings = store.Load();

                    // Update the persisted settings
                    settings[Jwt] = authToken.Token;
                    // Dates are written with ToString in the current culture and read back with
                    // TryParse, so both must run under the same culture; sub-second precision is
                    // dropped.
                    settings[JwtExpires] = authToken.Expiration.ToString();
                    settings[JwtRefresh] = refreshToken.Token;
                    settings[JwtRefreshExpires] = refreshToken.Expiration.ToString();
                    store.Save(settings);
                }
            }
            catch (Exception ex)
            {
                // A null token or a failing Save is logged here, while memory still holds the new
                // tokens.
                logger.Error("Error saving settings", ex);
            }
        }
        #endregion
    }
}
