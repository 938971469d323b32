using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using DrameRex.Domain.Enums;

namespace DrameRex.Domain
{
    /// <summary>
    /// A machine found by discovery. Every property change is announced.
    /// </summary>
    public class TargetMachine : NotifyPropertyChangedBase, ITargetMachine
    {
        #region Fields

        private readonly ObservableCollection<IPAddress> ipAddresses = new ObservableCollection<IPAddress>();
        private string hostName;
        private string ipAddress;
        private string fqdn;
        private string domain;
        private string os;
        private string macAddress;
        private Guid? objectGuid;
        private IList<string> organizationalUnits = new List<string>();
        private bool? knownToBeOnline;
        private bool isProbing;
        private bool? isEndpointAgentDeployed;
        private bool isSyslogProxy;
        private DateTime? lastSeenByNebula;
        private bool isJoinedToDomain;
        private string groupName;
        private string groupID;
        private NetworkCredential remoteAdminCredentials;
        private string nebulaUri;
        private string accountToken;
        private string siriusChannel;
        private string nebulaProxyServer;
        private string nebulaProxyPort;
        private string nebulaProxyUser;
        private string nebulaProxyPassword;
        private string nebulaProxyBypassOnLocal;
        private InstallActionResult installActionResult;

        #endregion

        #region Constructors

        /// <summary>
        /// Creates a machine known by one address (none when null).
        /// </summary>
        public TargetMachine(IPAddress address)
        {
            ipAddresses.CollectionChanged += (s, e) =>
            {
                FirePropertyChanged(nameof(IPAddresses));
                FirePropertyChanged(nameof(IPAddress));
            };
            if (address != null)
            {
                ipAddresses.Add(address);
            }
        }

        /// <summary>
        /// Creates a machine known by name, with its fully qualified name and address when known.
        /// </summary>
        public TargetMachine(string hostName, string fqdn, IPAddress address) : this(address)
        {
            this.hostName = hostName;
            this.fqdn = fqdn;
        }

        #endregion

        #region Properties

        /// <inheritdoc />
        public string HostName { get => hostName; set => Set(ref hostName, value, nameof(HostName)); }

        /// <inheritdoc />
        public string IPAddress
        {
            get => !string.IsNullOrEmpty(ipAddress) ? ipAddress : ipAddresses.FirstOrDefault()?.ToString();
            set => Set(ref ipAddress, value, nameof(IPAddress));
        }

        /// <inheritdoc />
        public IList<IPAddress> IPAddresses => ipAddresses;

        /// <inheritdoc />
        public string FQDN { get => fqdn; set => Set(ref fqdn, value, nameof(FQDN)); }

        /// <inheritdoc />
        public string Domain { get => domain; set => Set(ref domain, value, nameof(Domain)); }

        /// <inheritdoc />
        public string OS { get => os; set => Set(ref os, value, nameof(OS)); }

        /// <inheritdoc />
        public string MacAddress { get => macAddress; set => Set(ref macAddress, value, nameof(MacAddress)); }

        /// <inheritdoc />
        public Guid? ObjectGuid { get => objectGuid; set => Set(ref objectGuid, value, nameof(ObjectGuid)); }

        /// <inheritdoc />
        public IList<string> OrganizationalUnits
        {
            get => organizationalUnits;
            set => Set(ref organizationalUnits, value ?? new List<string>(), nameof(OrganizationalUnits));
        }

        /// <inheritdoc />
        public bool? KnownToBeOnline { get => knownToBeOnline; set => Set(ref knownToBeOnline, value, nameof(KnownToBeOnline)); }

        /// <inheritdoc />
        public bool IsProbing { get => isProbing; set => Set(ref isProbing, value, nameof(IsProbing)); }

        /// <inheritdoc />
        public bool? IsEndpointAgentDeployed { get => isEndpointAgentDeployed; set => Set(ref isEndpointAgentDeployed, value, nameof(IsEndpointAgentDeployed)); }

        /// <inheritdoc />
        public bool IsSyslogProxy { get => isSyslogProxy; set => Set(ref isSyslogProxy, value, nameof(IsSyslogProxy)); }

        /// <inheritdoc />
        public DateTime? LastSeenByNebula { get => lastSeenByNebula; set => Set(ref lastSeenByNebula, value, nameof(LastSeenByNebula)); }

        /// <inheritdoc />
        public bool IsJoinedToDomain { get => isJoinedToDomain; set => Set(ref isJoinedToDomain, value, nameof(IsJoinedToDomain)); }

        /// <inheritdoc />
        public string GroupName { get => groupName; set => Set(ref groupName, value, nameof(GroupName)); }

        /// <inheritdoc />
        public string GroupID { get => groupID; set => Set(ref groupID, value, nameof(GroupID)); }

        /// <inheritdoc />
        public NetworkCredential RemoteAdminCredentials { get => remoteAdminCredentials; set => Set(ref remoteAdminCredentials, value, nameof(RemoteAdminCredentials)); }

        /// <inheritdoc />
        public string NebulaUri { get => nebulaUri; set => Set(ref nebulaUri, value, nameof(NebulaUri)); }

        /// <inheritdoc />
        public string AccountToken { get => accountToken; set => Set(ref accountToken, value, nameof(AccountToken)); }

        /// <inheritdoc />
        public string SiriusChannel { get => siriusChannel; set => Set(ref siriusChannel, value, nameof(SiriusChannel)); }

        /// <inheritdoc />
        public string NebulaProxyServer { get => nebulaProxyServer; set => Set(ref nebulaProxyServer, value, nameof(NebulaProxyServer)); }

        /// <inheritdoc />
        public string NebulaProxyPort { get => nebulaProxyPort; set => Set(ref nebulaProxyPort, value, nameof(NebulaProxyPort)); }

        /// <inheritdoc />
        public string NebulaProxyUser { get => nebulaProxyUser; set => Set(ref nebulaProxyUser, value, nameof(NebulaProxyUser)); }

        /// <inheritdoc />
        public string NebulaProxyPassword { get => nebulaProxyPassword; set => Set(ref nebulaProxyPassword, value, nameof(NebulaProxyPassword)); }

        /// <inheritdoc />
        public string NebulaProxyBypassOnLocal { get => nebulaProxyBypassOnLocal; set => Set(ref nebulaProxyBypassOnLocal, value, nameof(NebulaProxyBypassOnLocal)); }

        /// <inheritdoc />
        public InstallActionResult InstallActionResult { get => installActionResult; set => Set(ref installActionResult, value, nameof(InstallActionResult)); }

        #endregion

        #region Methods

        /// <summary>
        /// Host name and address, for logs.
        /// </summary>
        public override string ToString()
        {
            return $"{HostName}({IPAddress})";
        }

        private void Set<T>(ref T field, T value, string propertyName)
        {
            if (!EqualityComparer<T>.Default.Equals(field, value))
            {
                field = value;
                FirePropertyChanged(propertyName);
            }
        }

        #endregion
    }
}
