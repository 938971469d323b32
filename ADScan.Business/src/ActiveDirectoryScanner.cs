namespace ADScan.Business
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.DirectoryServices.ActiveDirectory;
    using System.DirectoryServices.Protocols;
    using System.Linq;
    using System.Net;
    using System.Threading;
    using System.Threading.Tasks;
    using ADScan.Domain;
    using ADScan.Domain.Interfaces;
    using Common.Logging;

    /// <summary>
    /// This class provides methods for searching Active Directory (AD)
    /// for various entities, such AD sites, users, groups, subnets,
    /// services, trusts, and domains.
    /// </summary>
    [SuppressMessage("StyleCop.CSharp.ReadabilityRules", "SA1121:UseBuiltInTypeAlias", Justification = "Newer names to avoid confusion.")]
    public class ActiveDirectoryScanner : IActiveDirectoryScanner
    {
        /// <summary>
        /// The event log instance
        /// </summary>
        private static readonly ILog Logger = LogManager.GetLogger("ActiveDirectoryScanner");

        /// <summary>
        /// Gets a list of objects for the current forest.
        /// </summary>
        /// <typeparam name="T"> A type that impmelments the IActiveDirectoryObject interface.</typeparam>
        /// <param name="pageSize"> The page size. </param>
        /// <param name="credentials"> Any network credentials that are required to search the forest. </param>
        /// <returns> A list of objects. </returns>
        public IList<T> GetObjectsInForest<T>(int pageSize, NetworkCredential credentials = null)
            where T : IActiveDirectoryObject, new()
        {
            Logger.InfoFormat("Getting \"{0}\" in forest with sizeLimit: {1}", typeof(T).FullName, pageSize);

            var returnList = new List<T>();

            try
            {
                if (credentials != null)
                {
                    this.ParseNetworkCredentials(ref credentials);
                }

                var item = new T();
                var attributeList = item.GetExptectedAttributes();
                // Each page is appended as it arrives, so the list keeps the server's page order.
                Action<IList<T>> callback = (a) =>
                    {
                        returnList.AddRange(a);
                    };

                var domains = this.GetDomainsFromForest(credentials);

                // The domain collection only decides whether the search runs. The search finds its
                // own server and does not use these domains.
                if (domains != null)
                {
                    this.SearchTheForest(item.LdapQuery, attributeList.ToArray(), pageSize, credentials, callback, default(CancellationToken));
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed. The caller receives whatever pages were
                // gathered before the failure, possibly an empty list.
                Logger.Error(string.Format("Unable to get \"{0}\" from the forest {1}", typeof(T).FullName, ex));
            }

            return returnList;
        }

        /// <summary>
        /// Parses a network credential and obtains the domain name from the username if provided.
        /// </summary>
        /// <param name="credentials">The network credentials passed in.</param>
        private void ParseNetworkCredentials(ref NetworkCredential credentials)
        {
            // The parse runs only when no Domain was given, so an explicit Domain always wins over
            // a domain embedded in the user name.
            if (credentials != null && string.IsNullOrEmpty(credentials.Domain))
            {
                var domain = string.Empty;
                var username = string.Empty;
                var userParts = credentials.UserName.Split('@');
                if (userParts.Length > 1)
                {
                    username = userParts[0];
                    domain = userParts[1];
                }
                else
                {
                    userParts = credentials.UserName.Split('\\');
                    if (userParts.Length > 1)
                    {
                        domain = userParts[0];
                        username = userParts[1];
                    }
                }

                if (!string.IsNullOrEmpty(domain))
                {
                    // This changes the caller's NetworkCredential instance. A second call then
                    // does nothing because Domain is already set, which is why SearchTheForest can
                    // parse again after GetObjectsInForest has.
                    credentials.Domain = domain;
                    credentials.UserName = username;
                }
            }
        }

        /// <summary>
        /// Gets the domains from forest.
        /// </summary>
        /// <param name="credential">The credential.</param>
        /// <returns> A collection of domains </returns>
        private DomainCollection GetDomainsFromForest(NetworkCredential credential)
        {
            DomainCollection domains = null;

            try
            {
                // The current forest is tried first. The credential-based lookup below runs only
                // if that failed or gave no domains.
                var forest = Forest.GetCurrentForest();
                domains = forest?.Domains;
            }
            catch (Exception ex)
            {
                Logger.Info(string.Format("No current active directory: {0}", ex));
            }

            try
            {
                if (credential != null && domains == null)
                {
                    var context = new DirectoryContext(
                            DirectoryContextType.Forest,
                            credential.Domain,
                            credential.UserName,
                            credential.Password);
                    var forest = Forest.GetForest(context);
                    domains = forest?.Domains;
                }
            }
            catch (Exception ex)
            {
                // Failures are logged, not thrown, and null is returned when no forest could be
                // reached.
                Logger.Error(string.Format("Unable to get any domains: {0}", ex));
            }

            return domains;
        }

        /// <summary>
        /// Gets a list of objects for the current forest asynchronously.
        /// </summary>
        /// <typeparam name="T"> A type that impmelments the IActiveDirectoryObject interface.</typeparam>
        /// <param name="token"> The cancellation token. </param>
        /// <param name="callback"> The callback when results are done. </param>
        /// <param name="pageSize"> The page size. </param>
        /// <param name="credentials"> Any network credentials that are required to search the forest. </param>
        /// <returns>
        /// A task that completes when the search is done.
        /// </returns>
        public async Task BeginGetObjectsInForestAsync<T>(CancellationToken token, Action<IList<T>> callback, int pageSize, NetworkCredential credentials = null)
            where T : IActiveDirectoryObject, new()
        {
            Logger.InfoFormat("Getting \"{0}\" in forest async with pageSize: {1}", typeof(T).FullName, pageSize);
            var item = new T();
            Logger.Debug("Instance created");

            var attributeList = item.GetExptectedAttributes();
            Logger.Debug("Attributes populated");

            // Unlike GetObjectsInForest, errors from the search are rethrown and surface through
            // the returned task. If the token is already cancelled, Task.Run does not start the
            // search.
            await Task.Run(() => { this.SearchTheForest(item.LdapQuery, attributeList.ToArray(), pageSize, credentials, callback, token); }, token);
        }

        /// <summary>
        /// Gets the domain to connect to
        /// </summary>
        /// <param name="server"> The server to go against.</param>
        /// <param name="credential"> A network credential.</param>
        /// <returns> The domain to connect to. </returns>
        private static string GetTargetServer(string server, NetworkCredential credential)
        {
            // When no domain was parsed from credentials, the current forest's name is used as the
            // server.
            if (string.IsNullOrEmpty(server))
            {
                try
                {
                    var name = Forest.GetCurrentForest().Name;
                    Logger.Debug(string.Format("Located forest name {0}", name));
                    return name;
                }
                catch (Exception ex) when (ex is ActiveDirectoryObjectNotFoundException || ex is ActiveDirectoryOperationException)
                {
                    Logger.Debug(string.Format("Call to forest failure {0}", ex));

                    try
                    {
                        Logger.Debug("Attempting to use Environment.UserDomainName");
                        Logger.Debug(string.Format("Environment User Domain Name: {0}", Environment.UserDomainName));
                        return Environment.UserDomainName;
                    }
                    catch (Exception exx)
                    {
                        Logger.Error(exx);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }

                return string.Empty;
            }

            // A non-empty server here can only have come from a parsed credential domain, so the
            // credential is non-null on this path.
            var context = new DirectoryContext(
                            DirectoryContextType.Forest,
                            credential.Domain,
                            credential.UserName,
                            credential.Password);
            return Forest.GetForest(context).Name;
        }

        /// <summary>
        /// Gets the search root.
        /// </summary>
        /// <param name="newLdapConnection">The new LDAP connection.</param>
        /// <param name="rootDse">The root dse.</param>
        /// <returns> The search root. </returns>
        private static string GetSearchRoot(LdapConnection newLdapConnection, SearchResultEntry rootDse)
        {
            // The default naming context is tried first and fetches its own rootDSE. The rootDse
            // passed in is only used for the configuration naming context fallback.
            var searchRoot = GetDefaultNamingContext(newLdapConnection);
            if (string.IsNullOrEmpty(searchRoot))
            {
                searchRoot = GetConfigurationNamingContext(newLdapConnection, rootDse);
            }

            // Neither naming context was found, so there is no base to search from.
            if (string.IsNullOrEmpty(searchRoot))
            {
                throw new Exception(
                    "Unable to determine a configuration naming context or a distinguished name to search.");
            }

            return searchRoot;
        }

        /// <summary>
        /// Performs a paged search of the forest (or defined root) using the provided filter, attributes and callback.
        /// </summary>
        /// <typeparam name="T"> The type to return. </typeparam>
        /// <param name="filter"> The filter. </param>
        /// <param name="attributesList"> The attributes list. </param>
        /// <param name="pageSize"> The page size. </param>
        /// <param name="credentials"> The credentials. </param>
        /// <param name="callback"> The callback. </param>
        /// <param name="cancelToken"> The cancel token. </param>
        private void SearchTheForest<T>(string filter, string[] attributesList, int pageSize, NetworkCredential credentials, Action<IList<T>> callback, CancellationToken cancelToken)
            where T : IActiveDirectoryObject, new()
        {
            string username = null;
            string password = null;
            string domain = null;

            if (credentials != null)
            {
                this.ParseNetworkCredentials(ref credentials);
                username = credentials.UserName;
                password = credentials.Password;
                domain = credentials.Domain;
            }

            try
            {
                // The password is never written to the log, only whether one was supplied.
                Logger.Debug(string.Format("Search the forest with filter=\"{0}\"; attributes=\"{{{1}}}; pageSize={2}; server={3}; username=\"{4}; password={5}", filter, string.Join(",", attributesList), pageSize, domain ?? "NULL", username ?? "NULL", password == null ? "NULL" : "IS SUPPLIED"));

                Logger.Debug("Getting target server");
                var server = GetTargetServer(domain, credentials);
                Logger.Debug(string.Format("Target server {0}", server));

                // With this control, deleted (tombstoned) objects are included in the results
                // along with live ones.
                var showDeletedControl = new ShowDeletedControl();

                Logger.InfoFormat("Begin to search the forest with filter: \"{0}\", sizeLimit: \"{1}\", server: \"{2}\", username: \"{3}\"", filter, pageSize, server, username ?? "Not specified");
                LdapConnection newLdapConnection = null;

                if (credentials != null)
                {
                    newLdapConnection = new LdapConnection(new LdapDirectoryIdentifier(server), credentials);
                }
                else
                {
                    newLdapConnection = new LdapConnection(server);
                }

                using (newLdapConnection)
                {
                    // Paged results and the other request controls need LDAP version 3, so this is
                    // set before any request is sent.
                    newLdapConnection.SessionOptions.ProtocolVersion = 3;
                    Logger.Info(string.Format("LDAP Connection to \"{0}\" created", server));
                    var rootDse = GetRootDse(newLdapConnection);

                    var pageResultRequestControl = new PageResultRequestControl(pageSize);

                    Logger.Info("Page request created");
                    // PhantomRoot lets the subtree search cover every naming context under the
                    // root, not just the one named as the base. The one-minute time limit applies
                    // to each page request separately.
                    var searchRequest =
                        new SearchRequest(
                            GetSearchRoot(newLdapConnection, rootDse),
                            filter,
                            SearchScope.Subtree,
                            attributesList)
                        {
                            RequestId = Guid.NewGuid().ToString(), TypesOnly = false, Aliases = DereferenceAlias.Never, TimeLimit = TimeSpan.FromMinutes(1), Controls = { pageResultRequestControl, showDeletedControl, new SearchOptionsControl(SearchOption.PhantomRoot) }
                        };

                    Logger.Info("Search request created");

                    // Cancellation is checked only between pages. A page already requested is
                    // still received and handed to the callback before the loop stops.
                    while (!cancelToken.IsCancellationRequested)
                    {
                        var response = (SearchResponse)newLdapConnection.SendRequest(searchRequest);

                        // This takes the first response control to be the paged-results response.
                        // The cast throws if it is some other control.
                        var pageResultResponseControl = (PageResultResponseControl)response.Controls[0];

                        if (response.Entries.Count > 0)
                        {
                            var returnResults = new List<T>();
                            foreach (var entry in response.Entries.OfType<SearchResultEntry>())
                            {
                                returnResults.Add(ActiveDirectoryObject.CreateInstance<T>(entry));
                            }

                            // With no callback, pages are still fetched and built, but then
                            // discarded.
                            if (callback != null)
                            {
                                callback(returnResults);
                            }
                        }

                        // An empty cookie from the server marks the last page. Any other value is
                        // copied into the request control so the next SendRequest on the same
                        // request object returns the following page.
                        if (pageResultResponseControl.Cookie.Length == 0)
                        {
                            break;
                        }

                        pageResultRequestControl.Cookie = pageResultResponseControl.Cookie;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(string.Format("Exception while searching the forest: {0}", ex));
                // The exception is logged here and rethrown so each caller decides how to handle
                // it.
                throw;
            }
        }

        /// <summary>
        /// Gets the default naming context.
        /// </summary>
        /// <param name="conn">The connection.</param>
        /// <returns>
        /// The default naming context string
        /// </returns>
        private static string GetDefaultNamingContext(LdapConnection conn)
        {
            return GetContext(conn, "defaultNamingContext");
        }

        /// <summary>
        /// The base rootDSE context fetcher.
        /// </summary>
        /// <param name="conn"> The connection. </param>
        /// <param name="contextAttributeName"> The context name. </param>
        /// <param name="rootDse"> The opitonal rootDSE. </param>
        /// <returns> The requested result. </returns>
        private static string GetContext(LdapConnection conn, string contextAttributeName, SearchResultEntry rootDse = null)
        {
            // The attribute name is required because it is the key read from the rootDSE entry.
            if (string.IsNullOrEmpty(contextAttributeName))
            {
                throw new ArgumentNullException("contextAttributeName");
            }

            // When no rootDSE entry is supplied, a fresh one is requested over the same
            // connection.
            if (rootDse == null)
            {
                rootDse = GetRootDse(conn);
            }

            // A null rootDSE yields null rather than an exception, so GetSearchRoot can try its
            // fallback.
            if (rootDse == null)
            {
                return null;
            }

            var result = ActiveDirectoryObject.GetStringValueFromAttribute(rootDse, contextAttributeName);

            if (string.IsNullOrEmpty(result))
            {
                Logger.Warn(string.Format("Could not get attribute {0} from rootDSE", contextAttributeName));
            }

            return result;
        }

        /// <summary>
        /// Gets the configuration naming context.
        /// </summary>
        /// <param name="conn">The connection.</param>
        /// <param name="rootDse">The root dse.</param>
        /// <returns>The configuration naming context</returns>
        private static string GetConfigurationNamingContext(LdapConnection conn, SearchResultEntry rootDse)
        {
            return GetContext(conn, "configurationNamingContext", rootDse);
        }

        /// <summary>
        /// Gets the root dse entry for the directory.
        /// </summary>
        /// <param name="conn">The connection.</param>
        /// <returns>
        /// The root dse entry.
        /// </returns>
        private static SearchResultEntry GetRootDse(LdapConnection conn)
        {
            if (conn == null)
            {
                throw new ArgumentNullException("conn");
            }

            // A null base with base scope reads the rootDSE entry. Only the three naming context
            // attributes are requested.
            var searchRequest = new SearchRequest(
                null,
                "(objectClass=*)",
                SearchScope.Base,
                new[] { "configurationNamingContext", "defaultNamingContext", "rootDomainNamingContext" });
            var response = conn.SendRequest(searchRequest) as SearchResponse;

            if (response == null)
            {
                Logger.Error("The search for rootDSE did not return a result.");
                return null;
            }

            if (response.Entries == null || response.Entries.Count == 0)
            {
                Logger.Warn(string.Format("Could not get rootDSE. {0}: {1}", response.ResultCode, response.ErrorMessage));
                return null;
            }

            return response.Entries[0];
        }
    }
}
