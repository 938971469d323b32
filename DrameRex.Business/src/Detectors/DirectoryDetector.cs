using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using DrameRex.Business.UserLogin;
using DrameRex.Business.Wrappers;
using Common.Logging;
using System.IO;

namespace DrameRex.Business.Detectors
{
    /// <summary>
    /// Detects agent installation by enumerating specified
    /// directories and sub directories for a particular search pattern.
    /// </summary>
    public class DirectoryDetector : IDetector
    {
        private readonly IDirectory _directoryWrapper;
        private readonly IUserLoginFactory _userLoginFactory;

        /// <summary>
        /// Logger.
        /// </summary>
        private static ILog Logger { get; } = LogManager.GetLogger("DirectoryDetector");

        /// <summary>
        /// Gets or sets the directories to search.
        /// </summary>
        /// <value>The search directories.</value>
        public IList<string> SearchDirectories { get; set; }

        /// <summary>
        /// Gets or sets the search pattern.
        /// </summary>
        /// <value>The search pattern.</value>
        public string SearchPattern { get; set; }
        
        /// <summary>
        /// The default search directory if no search directories are defined.
        /// </summary>
        /// <value>The default search directory.</value>
        public const string DefaultSearchDirectory = @"c$";

        /// <summary>
        /// The default search pattern if no search pattern is defined.
        /// </summary>
        /// <value>The default search pattern.</value>
        public const string DefaultSearchPattern = "*.*";

        /// <summary>
        /// Initializes a new instance of the <see cref="DirectoryDetector"/> class.
        /// </summary>
        /// <param name="searchDirectories">The directories to search.</param>
        /// <param name="searchPattern">The search pattern.</param>
        public DirectoryDetector(IList<string> searchDirectories, string searchPattern)
            :this(searchDirectories, searchPattern, null, null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DirectoryDetector"/> class.
        /// </summary>
        /// <param name="searchDirectories">The directories to search.</param>
        /// <param name="searchPattern">The search pattern.</param>
        /// <param name="userLoginFactory">User login factory.</param>
        /// <param name="directoryWrapper">Directory wrapper.</param>
        internal DirectoryDetector(IList<string> searchDirectories, 
                                   string searchPattern,
                                   IUserLoginFactory userLoginFactory,
                                   IDirectory directoryWrapper)
        {
            SearchDirectories = searchDirectories;
            SearchPattern = searchPattern;
            _userLoginFactory = userLoginFactory ?? new UserLoginFactory();
            _directoryWrapper = directoryWrapper ?? new DirectoryWrapper();
        }
        
        /// <summary>
        /// Returns true for the first search directory with a matching entry and false when none
        /// match. Returns null when any step throws, with the exception text sent to
        /// messageCallback. Defaults filled in here are written back to the properties and stay for
        /// later calls.
        /// </summary>
        public bool? Detect(string endPoint, NetworkCredential networkCredential, Action<string> messageCallback = null)
        {
            if (string.IsNullOrWhiteSpace(endPoint))
            {
                endPoint = "localhost";
            }

            if (string.IsNullOrWhiteSpace(this.SearchPattern))
            {
                this.SearchPattern = DefaultSearchPattern;
            }

            if (this.SearchDirectories == null || !this.SearchDirectories.Any())
            {
                this.SearchDirectories = new System.Collections.Generic.List<string> { DefaultSearchDirectory };
            }

            string username = networkCredential == null ? Environment.UserName : networkCredential.UserName;
            Logger.Debug($"Beginning directory detection endpoint: \"{endPoint}\"| user: \"{username}\"| {this}");

            CredentialCache cache = null;
            IUserLogin userLogin = null;

            try
            {
                bool foundDirectory = false;

                foreach (string searchDirectory in this.SearchDirectories)
                {
                    bool didFilesMatch = false;

                    // Local paths become admin-share paths on the endpoint. "C:\Program Files" on
                    // "host" gives \\host\C$\Program Files, and the default "c$" gives \\host\c$.
                    string directory = @"\\" + endPoint + @"\" + searchDirectory.Replace(@":\", @"$\");

                    Uri uri = new Uri(directory);
                    Logger.Debug($"Searching \"{directory}\"");
                   
                    if (networkCredential != null)
                    {
                        if (cache == null)
                        {
                            cache = new CredentialCache();
                        }
                        // The entry is removed again after each directory. CredentialCache.Add
                        // throws on a duplicate URI and scheme, so a directory listed twice would
                        // otherwise fail.
                        cache.Add(uri, "Basic", networkCredential);
                    }

                    //// checking for null is purposely done before the exists check
                    //// because this can also be used to revert impersonation
                    if (!string.IsNullOrEmpty(networkCredential?.UserName))
                    {
                        userLogin = _userLoginFactory.CreateUserLogin(endPoint, networkCredential);
                    }
                    
                    if (_directoryWrapper.Exists(directory))
                    {
                        foundDirectory = true;
                        Logger.Debug($"{directory} located, check for \"{this.SearchPattern}\"");

                        // Only subdirectory names directly under the directory are matched against
                        // SearchPattern; files are not.
                        didFilesMatch = _directoryWrapper.GetDirectories(directory, this.SearchPattern, SearchOption.TopDirectoryOnly).Any();
                    }
                    
                    if (networkCredential != null)
                    {
                        cache.Remove(uri, "Basic");
                    }
                    
                    if (didFilesMatch)
                    {
                        Logger.Debug($"Search pattern \"{this.SearchPattern}\" matched in \"{directory}\"");
                        return true;
                    }
                }

                // foundDirectory only changes the log text; both cases return false.
                string endResult = foundDirectory ?
                $"One or more search directory on \"{endPoint}\" was located but none matched the search pattern." :
                "Unable to locate the search directories";

                Logger.Debug(endResult);

                return false;
            }
            catch (Exception ex)
            {
                if (messageCallback != null)
                {
                    messageCallback.Invoke($"{ex}{Environment.NewLine}");
                }
            }
            finally
            {
                if (userLogin != null)
                {
                    userLogin.Dispose();
                }
            }

            return null;
        }

        public bool? Detect(IPAddress endPoint, NetworkCredential networkCredential, Action<string> messageCallback = null)
        {
            return Detect(endPoint.ToIP6SafeString(), networkCredential, messageCallback);
        }

        /// <summary>
        /// Returns a <see cref="System.String" /> that represents this instance.
        /// </summary>
        /// <returns>A <see cref="System.String" /> that represents this instance.</returns>
        public override string ToString()
        {
            var sb = new StringBuilder();
            if (SearchDirectories?.Any() == true)
            {
                sb.Append("SearchDirectories: {" + string.Join(",", SearchDirectories.ToArray()) + "}| ");
            }
            sb.Append($"SearchPattern: {SearchPattern}");
            return sb.ToString();
        }
    }
}
