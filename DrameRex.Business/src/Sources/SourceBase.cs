using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using DrameRex.Business.Validation;
using DrameRex.Domain;
using Common.Logging;

namespace DrameRex.Business.Sources
{
    /// <summary>
    /// Common base for target sources. ValidateEntry turns one text entry into zero or more target
    /// machines.
    /// </summary>
    public abstract class SourceBase : ISource
    {
        #region Fields

        private static readonly ILog Logger = LogManager.GetLogger("SourceBase");

        #endregion Fields

        #region Properties

        public int? ChunkSize { get; set; }

        public int? DataCeiling { get; set; }

        /// <summary>
        /// User name and password to be used in Discovery operations
        /// </summary>
        /// <value>If null, the agent service user credentials will be used</value>
        public NetworkCredential CredentialsToUse { get; set; }

        protected CidrValidator CidrValidator { get; } = new CidrValidator();

        protected IPMaskValidator IPMaskValidator { get; } = new IPMaskValidator();

        protected IPRangeValidator IPRangeValidator { get; } = new IPRangeValidator();

        protected IPValidator IPValidator { get; } = new IPValidator();

        protected MachineNameValidator MachineNameValidator { get; } = new MachineNameValidator();

        #endregion Properties

        #region Methods

        public abstract Task CollectMachines(Action<ITargetMachine> machineFound);

        /// <summary>
        /// The validator's message is appended even when validation fails, and the builder is
        /// created if null. Only the validator's own result is returned.
        /// </summary>
        protected bool RunValidator(IValidator validator, string input, ref StringBuilder messages)
        {
            if (messages == null)
            {
                messages = new StringBuilder();
            }

            string internalMessage = null;

            Logger.Debug($"Beginning {validator.GetType().Name} validation of \"{input}\"");

            bool success = validator.Validate(input, out internalMessage);

            messages.AppendLine($"\t{validator.GetType().Name} reports: {internalMessage}");
            Logger.Debug($"{validator.GetType().Name} validation of \"{input}\" is complete");

            return success;
        }

        /// <summary>
        /// Validated targets for empty string, IP address, IP address range, or machine name.
        /// </summary>
        /// <param name="input">The target to be validated.</param>
        /// <returns></returns>
        protected bool ValidateEntry(string input, out IList<ITargetMachine> machines, out string message)
        {
            Logger.Debug($"Beginning validation of \"{input}\"");

            bool success = true;
            message = null;
            var messages = new StringBuilder();

            // input must not be null. Any casing of "localhost" becomes the loopback address, so
            // it is treated as a single IP rather than as a machine name.
            if (input.Equals("localhost", StringComparison.InvariantCultureIgnoreCase))
            {
                input = IPAddress.Loopback.ToString();
            }

            //If the entry matches a single IP address with CIDR, or IP with subnet mask
            if (RunValidator(CidrValidator, input, ref messages) || RunValidator(IPMaskValidator, input, ref messages))
            {
                // Validators run in the order CIDR, mask, range, single IP, name, and stop at the
                // first that accepts. An entry that several would accept takes the earliest form.
                // messages collects the report of every validator tried.
                machines = new List<ITargetMachine>();

                var range = new IPRangeService().GetRange(input);

                foreach (var ip in range)
                {
                    machines.Add(new TargetMachine(ip));
                }

                message = messages.ToString();
            }
            //If the entry matches an IP address range
            else if (RunValidator(IPRangeValidator, input, ref messages))
            {
                machines = new List<ITargetMachine>();

                var ipValues = input.Split('-');
                var range = new IPRangeService().GetRange(ipValues[0], ipValues[1]);

                foreach (var ip in range)
                {
                    machines.Add(new TargetMachine(ip));
                }

                message = messages.ToString();
            }
            //If the entry matches a single IP Address
            else if (RunValidator(IPValidator, input, ref messages))
            {
                machines = new List<ITargetMachine> { new TargetMachine(IPAddress.Parse(input)) };
                message = messages.ToString();
            }
            //If the entry matches a machine name
            else if (RunValidator(MachineNameValidator, input, ref messages))
            {
                // The name is kept as entered and is not resolved here.
                machines = new List<ITargetMachine> { new TargetMachine(input, null, null) };
                message = messages.ToString();
            }
            //Not a valid targe to perform Discovery on
            else
            {
                // On failure this replaces the collected validator reports, and machines is null.
                message = $"\"{input}\" does not match any know input type";
                machines = null;
                success = false;
            }

            Logger.Debug($"Validation of \"{input}\" is complete");
            return success;
        }
        #endregion Methods
    }
}
