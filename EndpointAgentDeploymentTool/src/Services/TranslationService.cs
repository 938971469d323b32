/*
 * Keeps one shared key-to-text table for the interface, built on the first lookup. The English
 * defaults go in first. Then, for any code other than en-US, values from an embedded text resource
 * whose name ends with that code overwrite the matching entries. Changing LanguageCode drops the
 * table and signals the Translator, so the next GetValue rebuilds it for the new code. All state
 * is static, so every caller in the process sees the same language and the same table.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace EndpointAgentDeploymentTool.Services
{
    /// <summary>
    /// Static text lookup by key. The English defaults are always loaded first. A non-English
    /// embedded file can only replace values for keys that already exist.
    /// </summary>
    public class TranslationService
    {
        /// <summary>
        /// Starting at "en-US" means the first lookup builds the English table without searching
        /// embedded resources.
        /// </summary>
        private static string languageCode = "en-US";
        /// <summary>
        /// The setter does not compare with the current value, so assigning the same code again
        /// still drops the cache and forces a rebuild.
        /// </summary>
        public static string LanguageCode
        {
            get { return languageCode; }
            set 
            { 
                // Not validated. A null or blank code makes GetValue return null for every key.
                languageCode = value;
                // Dropping the cache and invalidating the Translator makes bound text re-read. The
                // dictionary is rebuilt lazily on the next GetValue.
                Dictionary = null;
                // The cache is cleared before the Translator is signalled. Any lookup made in
                // response to that signal therefore rebuilds for the new code instead of returning
                // text from the old language.
                EndpointAgentDeploymentTool.Converters.Translator.Instance.Invalidate();
            }
        }

        /// <summary>
        /// Cache for the current language; null means not built yet.
        /// </summary>
        private static Dictionary<string, string> Dictionary;

        /// <summary>
        /// Gets the value of the provided key based on the currently selected language.
        /// </summary>
        /// <param name="key">The key to retrieve the value of.</param>
        /// <returns>The translated string.</returns>
        public static string GetValue(string key)
        {
            // A blank key or blank language code returns null without building the cache.
            if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(languageCode))
            {

                // Nothing is built on this path. A later call, once the code is set again, still
                // finds the cache null and builds it then.
                return null;
            }

            // The table is built at most once per language. It stays in use until the LanguageCode
            // setter clears it.
            if (Dictionary == null)
            {
                // The field is assigned before filling because AddDefaultItems writes through the
                // static field. If an Add throws, the field already holds the partly filled table,
                // and later calls use it as it is.
                Dictionary = new Dictionary<string, string>();
                // The defaults must come first, because the file loop below only overwrites keys
                // that are already present.
                AddDefaultItems();

                // The defaults are already English, so en-US skips the resource search. Any other
                // code without a matching resource also ends up with English.
                if (languageCode != "en-US")
                {
                    // For example, "fr-FR" takes the first resource ending in "fr-FR.txt". A null
                    // result leaves the table exactly as the defaults built it.
                    string fileContents = GetResourceTranslationFile(languageCode);

                    if (fileContents != null)
                    {
                        // The whole resource is already in memory as one string, and StringReader
                        // walks it line by line.
                        using (var reader = new StringReader(fileContents))
                        {
                            string line;
                            // ReadLine accepts "\n", "\r\n" and "\r" endings and strips them. A
                            // file saved with any of these parses the same way.
                            while ((line = reader.ReadLine()) != null)
                            {
                                // Blank lines, and lines whose first character is '/', count as
                                // comments.
                                if (String.IsNullOrWhiteSpace(line) || line[0] == '/')
                                {
                                    // The test uses the untrimmed line, so "  // note" is not
                                    // treated as a comment. It is still dropped by the '=' count
                                    // below unless it holds exactly one '='.
                                    continue;
                                }
                                // Text after the '=' is taken whole, so "OK = Bien // note" gives
                                // the value "Bien // note". Only lines that start with '/' are
                                // treated as comments.
                                string[] substrings = line.Split('=');
                                // Lines must hold exactly one '='. "A=b=c" splits into three parts
                                // and is skipped, so a translated value cannot contain '='.
                                if (substrings.Length != 2)
                                {
                                    // A line with no '=' at all, such as a heading, has one part
                                    // and is skipped here too.
                                    continue;
                                }
                                // Spaces around both sides are trimmed: "OK = Bien" gives key "OK"
                                // and value "Bien".
                                string lineKey = substrings[0].Trim();
                                // Keys match case-sensitively with the default comparer, so
                                // "ok=Bien" does not replace "OK".
                                string value = substrings[1].Trim();

                                // Keys missing from the defaults are ignored, so a file cannot add
                                // new keys.
                                if (Dictionary.ContainsKey(lineKey))
                                {
                                    // An empty value keeps the English default.
                                    if (value.Length > 0)
                                    {
                                        // If a key appears on several lines, the last non-empty
                                        // value wins, because each one overwrites the last.
                                        Dictionary[lineKey] = value;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // An unknown key returns null, not the key itself.
            return Dictionary.ContainsKey(key) ? Dictionary[key] : null;
        }

        /// <summary>
        /// Takes the first embedded resource whose name ends with the code plus ".txt". For
        /// example, "de-DE" matches a resource named "Strings.de-DE.txt". Returns null when none
        /// matches.
        /// </summary>
        private static string GetResourceTranslationFile(string languageCode)
        {
            // The resources must be embedded in the assembly that holds this class. Resources in
            // other assemblies are not searched.
            Assembly assembly = Assembly.GetExecutingAssembly();
            // EndsWith here is case-sensitive and matches any suffix, so a short code such as "DE"
            // also matches "Strings.de-DE.txt". When several names match, the first in manifest
            // order is used.
            string resourceName = assembly.GetManifestResourceNames()
                .FirstOrDefault(str => str.EndsWith(languageCode + ".txt"));


            if (resourceName != null)
            {
                // StreamReader reads UTF-8 unless a byte order mark says otherwise.
                using (Stream stream = assembly.GetManifestResourceStream(resourceName))
                using (StreamReader reader = new StreamReader(stream))
                {
                    // The stream and reader are disposed on return. The caller gets the full text
                    // as one string.
                    return reader.ReadToEnd();
                }
            }

            // Reached when no resource name ends with the code, and GetValue then keeps the
            // English text.
            return null;
        }

        /// <summary>
        /// Every key the interface can show must be added here, because translation files can only
        /// override these. Dictionary.Add throws on a repeated key, so each key appears once.
        /// </summary>
        private static void AddDefaultItems()
        {


            // Adding a key to the interface means adding a line in this method. A translation file
            // that names the key without a line here has no effect, and GetValue returns null for
            // it.
            Dictionary.Add("Success", "Success");
            Dictionary.Add("Warning", "Warning");
            Dictionary.Add("Add", "Add");
            Dictionary.Add("OK", "OK");
            Dictionary.Add("Cancel", "Cancel");
            Dictionary.Add("Yes", "Yes");
            Dictionary.Add("No", "No");

            Dictionary.Add("Back", "Back");
            Dictionary.Add("Remove", "Remove");
            Dictionary.Add("Submit", "Submit");

            // The key and its text differ here. Translation files must use the key "Email", not
            // the displayed words.
            Dictionary.Add("Email", "Email Address");
            Dictionary.Add("Name", "Name");

            Dictionary.Add("Filter", "Filter");
            Dictionary.Add("Search", "Search");

            Dictionary.Add("Endpoints", "Endpoints");
            Dictionary.Add("Refresh", "Refresh");
            Dictionary.Add("Scan", "Scan");
            Dictionary.Add("Clear", "Clear");
            Dictionary.Add("ClearList", "Clear List");
            Dictionary.Add("Logs", "Logs");
            Dictionary.Add("Deploy", "Deploy");
            Dictionary.Add("Uninstall", "Uninstall");

            Dictionary.Add("Username", "Username");
            Dictionary.Add("Password", "Password");
            Dictionary.Add("NetworkCredentials", "Network Credentials");
            Dictionary.Add("NetworkSearchCriteria", "Specify Network Search Criteria(s)");

            Dictionary.Add("IAgree", "I Agree");
            Dictionary.Add("Disagree", "Disagree");
            Dictionary.Add("LicenseAgreement", "License Agreement");

            Dictionary.Add("BusyMessage", "Processing. Please wait...");

            Dictionary.Add("Authentication", "Authentication");
            Dictionary.Add("AuthenticationWindows", "Use Windows authentication");
            Dictionary.Add("AuthenticationSQL", "Use SQL Server authentication");
            Dictionary.Add("Database", "Database");
            Dictionary.Add("TestConnection", "Test Connection");

            // Keys prefixed "Discovery" are grouped by their prefix. Each search method has a
            // title, a description and a button text.
            Dictionary.Add("DiscoveryTitle", "Select a method to search for endpoints");
            Dictionary.Add("DiscoveryAD", "Active Directory");
            Dictionary.Add("DiscoveryADDescription", "Use Active Directory to discover online endpoints in your network.\u2002You may use your default credentials or specify an alternate set.\u2002The scanner will query Active Directory for the endpoint list and attempt to communicate to the endpoints.");
            Dictionary.Add("DiscoveryADButton", "Scan Active Directory");
            Dictionary.Add("DiscoveryIP", "Network");
            Dictionary.Add("DiscoveryIPDescription", "Use Network Scan to target one or more computers on your network by specifying IPv4 or IPv6 settings or endpoint hostnames.\u2002The scanner will query the network based upon these settings and attempt to communicate to the discovered endpoints.");
            Dictionary.Add("DiscoveryIPButton", "Select IP Range");
            Dictionary.Add("DiscoveryFile", "File");
            Dictionary.Add("DiscoveryFileDescription", "Use File to upload a text file containing the list of endpoint hostnames or ip addresses to scan the network.\u2002You can also import an Nmap file from the popular Nmap tool.\u2002The scanner will go through each endpoint in the list and attempt to communicate to them.");
            Dictionary.Add("DiscoveryFileButton", "Import File");
            Dictionary.Add("DiscoveryChangeCredentials", "Change");

            Dictionary.Add("EndpointsTitle", "Deploy Endpoints");
            // Text that names the product is hard-coded in the defaults. A language without a file
            // shows these exact strings.
            Dictionary.Add("EndpointsSubTitle", "Select endpoint to install/uninstall Draberia Nebula endpoint agent software.");

            Dictionary.Add("LoginTitle", "Draberia Nebula platform account");
            Dictionary.Add("LoginTitleOneView", "OneView account");
            Dictionary.Add("LoginNebulaUrl", "Nebula URL");
            Dictionary.Add("LoginSignIn", "Sign In");
            Dictionary.Add("LoginForgotPassword", "Forgot Password?");
            Dictionary.Add("LoginNebulaUrlRequired", "Nebula URL is required");
            Dictionary.Add("LoginNebulaUrlInvalid", "Nebula URL is not valid");
            Dictionary.Add("LoginErrorNebulaAccountInfo", "Error retrieving account information. Please see log for more details");
            Dictionary.Add("LoginErrorPermissions", "You do not have permission to use the Draberia Discovery and Deployment Tool.\u00A0Please contact your Draberia administrator for assistance.");
            Dictionary.Add("LoginFailed", "Login Failed. The credentials provided were incorrect.");
            Dictionary.Add("LoginFailedLogin", "Could not successfully login. Please check the information provided. See log file for more details.");
            Dictionary.Add("LoginEmailRequired", "Email address and Nebula URL are required");
            Dictionary.Add("LoginEmailSent", "Email sent, you will receive it shortly if your account is valid.");
            Dictionary.Add("LoginErrorNotFound", "An error occurred, please contact your System Administrator.");
            Dictionary.Add("LoginErrorNebula", "Error contacting Nebula");
            Dictionary.Add("LoginSignInOneView", "Sign in to OneView");
            Dictionary.Add("LoginSignInCloud", "Sign in to the Draberia Nebula Platform");
            Dictionary.Add("Login2FaTitle", "Two-factor authentication");
            Dictionary.Add("Login2FaContent", "Open the two-factor authentication app on your device to view your authentication code and verify your identity.");
            // The trailing colon is part of the value, so translations must supply their own
            // punctuation.
            Dictionary.Add("Login2FaAuthenticationCode", "Authentication code:");

            Dictionary.Add("ADHeader", "Active Directory Import");
            Dictionary.Add("ADImportDescription", "Select the Organizational Units (OUs) that you want to import to the Draberia Nebula platform from the list below. The OUs displayed are collected by using the currently logged in Windows account. To use a different account, click the link at the bottom of the tool. When you have selected all of the OUs you wish to import, click Preview.");
            Dictionary.Add("ADPreviewDescription", "Both the AD structure and the corresponding Draberia Nebula platform structure are displayed here. If the structure is acceptable, click Apply to create the mapping or Cancel to review again.");

            // A literal "&" is stored as it is. Any escaping needed where the text is displayed
            // happens outside this table.
            Dictionary.Add("HomeTitle", "Draberia Discovery & Deployment tool setup");
            Dictionary.Add("HomeSubTitle", "Identify your Active Directory structure and install/uninstall Draberia.");
            Dictionary.Add("HomeAD", "Active Directory");
            Dictionary.Add("HomeADDescription", "Start here to import your Active Directory structure.");
            Dictionary.Add("HomeADImportButton", "Import Active Directory");
            Dictionary.Add("HomeDeploy", "Deploy Draberia");
            Dictionary.Add("HomeDeployDescription", "Install or uninstall Draberia agent on your endpoints.");
            Dictionary.Add("HomeDeployButton", "Find endpoints");
            Dictionary.Add("HomeMigrate", "Migrate to Nebula platform");
            Dictionary.Add("HomeMigrateDescription", "Have an on-premises solution? Move from Draberia Management Console to Draberia Nebula platform.");
            Dictionary.Add("HomeDemoVideo", "View demo video");

            // Several of these keys carry a "Machines" prefix while others do not. Lookups must
            // use the exact key as written here.
            Dictionary.Add("HostName", "Host Name");
            Dictionary.Add("MachinesGroup", "Group");
            Dictionary.Add("IpAddress", "IP Address");
            Dictionary.Add("Credential", "Credential");
            Dictionary.Add("Action", "Action");
            Dictionary.Add("Duration", "Duration");
            Dictionary.Add("MachinesDomain", "Domain");
            Dictionary.Add("MachinesOs", "OS");
            Dictionary.Add("Status", "Status");
            Dictionary.Add("MachinesInstalled", "Installed");
            Dictionary.Add("LastSeen", "Last Seen");

            Dictionary.Add("WizardConnectTitle", "Start Migration");
            Dictionary.Add("WizardConnectSubTitle", "Connect to your SQL server to start the migration.");
            Dictionary.Add("WizardConnectServerName", "Server Name");
            Dictionary.Add("WizardConnectEnterSqlCredentials", "Enter your SQL Server credentials");
            // The arrow characters are part of the button text.
            Dictionary.Add("WizardBackButton", "< Back");
            // This value holds no '=' and no leading '/', so a translated line for it can still be
            // parsed by the file loop.
            Dictionary.Add("WizardNextButton", "Next >");
            Dictionary.Add("WizardImportButton", "Import");
            Dictionary.Add("WizardFinishButton", "Finish");

            Dictionary.Add("WizardSelectionTitle", "Import endpoint groups");
            Dictionary.Add("WizardSelectionSubTitle", "Select endpoint groups to import to your Draberia Nebula platform. The settings associated with the selected groups will also be imported.");

            Dictionary.Add("WizardFinishTitle", "Migration report");
            // Long sentences like this must fit on one line of the translation file, because each
            // line is read as a single key and value.
            Dictionary.Add("WizardFinishSubTitle", "Draberia Nebula platform endpoints groups can only have one policy. The groups below had more than one policy.");
            Dictionary.Add("WizardFinishFooterTitle", "Manage group and policies settings");
            Dictionary.Add("WizardFinishFooter", "You can change groups and policies at any time in your Draberia Nebula platform settings.");
            Dictionary.Add("WizardFinishColumnOneName", "Endpoint Group");
            Dictionary.Add("WizardFinishColumnTwoName", "Assigned Policy");

            Dictionary.Add("ProxyAddressRequired", "Proxy address is required");
            Dictionary.Add("ProxyUseProxy", "Use proxy");
            Dictionary.Add("ProxyServerAddress", "Proxy Server Address");
            Dictionary.Add("ProxyPort", "Proxy Port");
            Dictionary.Add("ProxyBypass", "Bypass Proxy on Local Intranet Connections");
            // "ProxyProxySettings" repeats the prefix in the key itself. Translation files must
            // spell it the same way.
            Dictionary.Add("ProxyProxySettings", "Proxy Settings");

            Dictionary.Add("TasksCancelQueued", "Cancel Queued");
            Dictionary.Add("TasksViewLog", "View Log");

            Dictionary.Add("AboutDraberia", "About Draberia");
            Dictionary.Add("AboutTitle", "Imagine a world without malware. We do.");
            Dictionary.Add("AboutSubTitle", "Draberia is built by folks who believe an inspired community and brilliant code can defeat malware.");
            Dictionary.Add("AboutVersionInformation", "Version Information");
            // These labels end with a colon. The text placed after each label is set elsewhere.
            Dictionary.Add("AboutVersionToolName", "Draberia Discovery and Deployment version:");
            Dictionary.Add("AboutVersionWindowsInstaller", "Windows installer version:");
            Dictionary.Add("AboutVersionWindowsXpInstaller", "Windows XP or 2003 installer version:");
            Dictionary.Add("AboutVersionMacOsInstaller", "macOS installer version:");
            Dictionary.Add("AboutResources", "Resources");
            Dictionary.Add("AboutWebsite", "Company website:");
            Dictionary.Add("AboutSupport", "Support:");
            Dictionary.Add("AboutGuides", "Guides:");
            Dictionary.Add("AboutAcademy", "Draberia Academy");
            // A value may hold parentheses and commas. Only '=' cannot appear in a translated
            // value.
            Dictionary.Add("AboutBlog", "Draberia Labs (blogs, education, community and more):");

            Dictionary.Add("SitesWelcome", "Welcome, select a site to get started");
            Dictionary.Add("SitesContact", "Site Contact");
            Dictionary.Add("SitesSearch", "Search site name or contact");
            Dictionary.Add("SitesChangeSite", "Change site");

            // "Selected" has no prefix and sits apart from the Toggle keys below, so translating
            // it does not change any Toggle text.
            Dictionary.Add("Selected", "Selected");
            // The Toggle keys are separate from "Success" and similar keys even where the English
            // text matches, so each can be translated on its own.
            Dictionary.Add("ToggleQueued", "Queued");
            Dictionary.Add("ToggleRunning", "Running");
            Dictionary.Add("ToggleSuccess", "Success");
            Dictionary.Add("ToggleFail", "Failed");
            // This is the last default. The number of keys this method adds is the only set a
            // translation file can change.
            Dictionary.Add("ToggleCancelled", "Cancelled");
        }
    }
}
