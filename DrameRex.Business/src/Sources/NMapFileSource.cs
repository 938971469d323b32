/*
 * Reads an nmap XML output file into a typed data set and reports each host whose detected OS
 * family is named in SupportedOSFamily as a target machine. The constructor checks the path
 * through the NMapFileName setter, which throws if the file is missing. CollectMachines then loads
 * the XML and walks the host rows one at a time, awaiting each before the next. For each host the
 * OS check runs first; if it passes, host-name and IP extraction run as two parallel tasks whose
 * results are copied onto a new TargetMachine. Dispose releases the data set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using DrameRex.Domain;
using DrameRex.Domain.Enums;

namespace DrameRex.Business.Sources
{
    public class NMapFileSource : SourceBase, IDisposable
    {
        /// <summary>
        /// The nmap command line that asks for OS detection (-O) with XML output (-oX), the shape
        /// of file this class reads; it is the single entry of SupportedNMapQueries.
        /// </summary>
        private const string NMapQuery_OS = "nmap.exe -O -oX";

        public static string[] SupportedNMapQueries { get; private set; }
        private static string[] SupportedOSNames { get; set; }

        private string _nmapFileName;
        private bool _disposed;

        /// <summary>
        /// Runs once per type, so SupportedOSNames is fixed from the enum names; because
        /// IsSupportedOSFamily compares them to nmap's osfamily text ignoring case, enum member
        /// names must match that text apart from case.
        /// </summary>
        static NMapFileSource()
        {
            SupportedOSNames = Enum.GetNames(typeof(SupportedOSFamily));
            SupportedNMapQueries = new []
                                   {
                                       NMapQuery_OS,
                                   };
        }

        #region Private Properties

        private string NMapFileName
        {
            get
            {
                return _nmapFileName;
            }
            set
            {
                // The check runs on assignment, so the constructor throws FileNotFoundException
                // for a missing path before any collection starts; a null or empty path also fails
                // File.Exists and throws here.
                if (!File.Exists(value))
                {
                    throw new FileNotFoundException($"Unable to locate NMap file \"{value}\"", value);
                }

                _nmapFileName = value;
            }
        }

        /// <summary>
        /// Created with the instance, filled by ReadXml in CollectMachines and released in Dispose.
        /// </summary>
        private NMapDataSet NMapXMLSet { get; set; } = new NMapDataSet();
        #endregion

        public NMapFileSource(string nmapFileName)
        {
            NMapFileName = nmapFileName;
        }

        public override async Task CollectMachines(Action<ITargetMachine> machineFound)
        {
            if (string.IsNullOrEmpty(NMapFileName))
            {
                throw new Exception("NMap file path not specified");
            }

            NMapXMLSet.ReadXml(NMapFileName);

            // Hosts are processed and awaited in turn, so machineFound is called in file order,
            // once for each host that passes the OS check.
            foreach (var row in NMapXMLSet.Tables["host"].Rows.Cast<NMapDataSet.hostRow>())
            {
                var machine = await ProcessNMapRow(row);

                if (machine != null)
                {
                    machineFound(machine);
                }
            }
        }

        /// <summary>
        /// Returns null for a host of an unsupported OS family, which the caller skips.
        /// </summary>
        private async Task<ITargetMachine> ProcessNMapRow(NMapDataSet.hostRow rowToProcess)
        {
            //Move any CPU workload off the calling thread
            bool compatibleOS = await Task.Factory.StartNew(() => IsSupportedOSFamily(rowToProcess));

            //If this row is of an unsupported OS family, ignore it.
            if (!compatibleOS)
            {
                return null;
            }

            var machine = new TargetMachine(null);

            //Move any CPU workload off the calling thread
            var hostNameTask = Task.Factory.StartNew(() => GetHostName(rowToProcess));

            //Move any CPU workload off the calling thread
            var ipAddressesTask = Task.Factory.StartNew(() => GetIPAddresses(rowToProcess));

            // Blocks until both extraction tasks have finished, so both results are ready before
            // they are copied.
            Task.WaitAll(hostNameTask, ipAddressesTask);

            machine.HostName = hostNameTask.Result;

            foreach (var ipAddress in ipAddressesTask.Result)
            {
                machine.IPAddresses.Add(ipAddress);
            }

            return machine;
        }

        /// <summary>
        /// Reads only the first hostnames row and its first hostname child; returns null when
        /// either is absent and "Unavailable" when reading the rows throws.
        /// </summary>
        private string GetHostName(NMapDataSet.hostRow rowToProcess)
        {
            string resultingHostName = null;

            try
            {
                var hostNameRows = rowToProcess.GethostnamesRows();

                //We're only going to process the first one
                if (hostNameRows.Any())
                {
                    var subHostNameRow = hostNameRows.First().GethostnameRows();

                    if (subHostNameRow.Any())
                    {
                        resultingHostName = subHostNameRow.First().name;
                    }
                }
            }
            catch
            {
                resultingHostName = "Unavailable";
            }

            return resultingHostName;
        }

        /// <summary>
        /// Parses each addr value; values that fail IPAddress.TryParse are skipped, and Contains
        /// compares addresses by value, so a repeated address is added once. Returns null when the
        /// host has no address rows.
        /// </summary>
        private IList<IPAddress> GetIPAddresses(NMapDataSet.hostRow rowToProcess)
        {
            var addressNodes = rowToProcess.GetaddressRows();
            IList<IPAddress> resultingList = null;

            if (addressNodes.Any())
            {
                resultingList = new List<IPAddress>();

                foreach (var node in addressNodes)
                {
                    IPAddress address;

                    if (IPAddress.TryParse(node.addr, out address) &&
                        !resultingList.Contains(address))
                    {
                        resultingList.Add(address);
                    }
                }
            }

            return resultingList;
        }

        /// <summary>
        /// Walks os, then osmatch, then osclass rows and returns true as soon as any osclass
        /// osfamily is among SupportedOSNames; a host with no os rows gives false.
        /// </summary>
        private bool IsSupportedOSFamily(NMapDataSet.hostRow rowToProcess)
        {
            var osTypes = rowToProcess.GetosRows();
            bool osTypeFound = false;
            var stringComparer = StringComparer.InvariantCultureIgnoreCase;

            foreach (var osType in osTypes)
            {
                var matchList = osType.GetosmatchRows();

                foreach (var match in matchList)
                {
                    var osClasses = match.GetosclassRows();

                    // The flag is overwritten for each match, but the break right after keeps a
                    // true result from being reset by a later match.
                    osTypeFound = osClasses.Any(w => SupportedOSNames.Contains(w.osfamily, stringComparer));

                    if (osTypeFound)
                    {
                        break;
                    }
                }

                if (osTypeFound)
                {
                    break;
                }
            }

            return osTypeFound;
        }

        /// <summary>
        /// The _disposed flag makes later calls do nothing, so the data set is disposed at most
        /// once.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (NMapXMLSet != null)
                {
                    NMapXMLSet.Dispose();
                }

                _disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
    }
}
