/*
 * Holds options parsed from the command line and answers two questions about them: whether any
 * action, input or credential option was given, and whether the Nebula URI was given alone.
 * ToDiagnosticString renders the options as a brace-delimited, tab-indented block, with passwords
 * reduced to Supplied or Not Supplied.
 */
using System.IO;
using System.Linq;
using System.Security;
using System.Text;

namespace EndpointAgentDeploymentTool.ViewModels
{
    public class CommandLineAction
    {
        /// <summary>
        /// Counts Install, Uninstall, the input file, the computer list, the Nebula URI and user,
        /// the target user and either password; whitespace-only text counts as not given.
        /// OneViewUri, the proxy options and ResultsOutputPath do not count.
        /// </summary>
        public bool AreAnySpecified { get { return ( this.Install || this.Uninstall || !string.IsNullOrWhiteSpace(this.InputFilePath) || !string.IsNullOrWhiteSpace(this.ComputerList) || !string.IsNullOrWhiteSpace(this.NebulaUri) || !string.IsNullOrWhiteSpace(this.NebulaUser) || this.NebulaPassword != null || !string.IsNullOrWhiteSpace(this.TargetUser)) || this.TargetPassword != null; } }

        /// <summary>
        /// True only when NebulaUri has non-blank text and every other option tested by
        /// AreAnySpecified is absent; adding a target user, for example, makes it false.
        /// </summary>
        public bool OnlyNebulaUriSpecified { get { return (!this.Install && !this.Uninstall && string.IsNullOrWhiteSpace(this.InputFilePath) && string.IsNullOrWhiteSpace(this.ComputerList) && !string.IsNullOrWhiteSpace(this.NebulaUri) && string.IsNullOrWhiteSpace(this.NebulaUser) && this.NebulaPassword == null && string.IsNullOrWhiteSpace(this.TargetUser) && this.TargetPassword == null); } }

        public bool Install { get; set; }

        public bool Uninstall { get; set; }

        public string InputFilePath { get; set; }

        public string ComputerList { get; set; }

        public string NebulaUri { get; set; }

        public string NebulaUser { get; set; }

        public SecureString NebulaPassword { get; set; }

        public string OneViewUri { get; set; }

        public string TargetUser { get; set; }

        public SecureString TargetPassword { get; set; }

        public string ProxyUrl { get; set; }

        public string ProxyPort { get; set; }

        public bool ProxyBypassOnLocal { get; set; }

        public SecureString ProxyPassword { get; set; }

        public string ProxyUser { get; set; }

        public bool UseProxy { get; set; }

        /// <summary>
        /// Defaults to a relative file name, which resolves against the process's current
        /// directory.
        /// </summary>
        public string ResultsOutputPath { get; set; } = "Results.csv";

        public string ToDiagnosticString()
        {
            var sb = new StringBuilder();

            sb.AppendLine("{");
            sb.AppendLine($"\tAreAnySpecified: {this.AreAnySpecified}");
            sb.AppendLine($"\tInstall: {this.Install}");
            sb.AppendLine($"\tUninstall: {this.Uninstall}");
            sb.AppendLine($"\tInputFilePath: {this.InputFilePath}");
            sb.AppendLine($"\tComputerList: {this.ComputerList}");
            sb.AppendLine($"\tNebulaUri: {this.NebulaUri}");
            sb.AppendLine($"\tNebulaUser: {this.NebulaUser}");
            sb.AppendLine($"\tNebulaPassword: {(NebulaPassword == null ? "Not " : string.Empty)}Supplied");
            sb.AppendLine($"\tOneViewUri: {this.OneViewUri}");
            sb.AppendLine($"\tTargetUser: {this.TargetUser}");
            sb.AppendLine($"\tTargetPassword: {(TargetPassword == null ? "Not " : string.Empty)}Supplied");
            sb.AppendLine($"\tResultsOutputPath: {this.ResultsOutputPath}");
            // Tests the path itself as a directory, so an existing file at that path reports
            // False.
            sb.AppendLine($"\tOutputpathExists: {Directory.Exists(this.ResultsOutputPath)}");
            sb.Append("}");

            return sb.ToString();
        }
    }
}
