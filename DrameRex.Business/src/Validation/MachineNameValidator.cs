/*
 * Checks a host name by first rejecting empty or all-digit input locally and then asking the
 * Windows DnsValidateName API. The API's status code is translated into a pass flag and a message.
 * The native call makes this validator usable only where Dnsapi.dll exists.
 */
using System;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace DrameRex.Business.Validation
{
    /// <summary>
    /// Validates incoming input for a correctly-formed, machine name
    /// </summary>
    public class MachineNameValidator : BaseValidator
    {
        #region Messages
        public const string NotValidMachineName = "Invalid machine name, check length and for consecutive '.' in name";
        public const string NotValidCharacter = @"Invalid machine name, invalid character present ({ | } ~ [ \ ] ^ ' : ; < = > ? & @ ! "" # $ % ^ ` ( ) + / , or space)";
        public const string NotValidAllNumbers = "Invalid machine name, name must contain some alphebetic characters";
        public const string PossiblyValid = "Might be valid";
        public const string NotValidUnknown = "Invalid machine name";
        #endregion

        /// <summary>
        /// Passed by ordinal to the native call, so the members must keep their declared order;
        /// only DnsNameHostnameFull is used.
        /// </summary>
        public enum DNS_NAME_FORMAT
        {
            DnsNameDomain,
            DnsNameDomainLabel,
            DnsNameHostnameFull,
            DnsNameHostnameLabel,
            DnsNameWildcard,
            DnsNameSrvRecord,
            DnsNameValidateTld
        }

        /// <summary>
        /// Status codes the native call can return. Any other code falls to the default case and
        /// fails.
        /// </summary>
        public enum DNS_STATUS
        {
            ERROR_SUCCESS = 0,
            ERROR_INVALID_NAME = 123,
            DNS_ERROR_INVALID_NAME_CHAR = 9560,
            DNS_ERROR_NUMERIC_NAME = 9561,
            DNS_ERROR_NON_RFC_NAME = 9556
        }

        /// <summary>
        /// Binds the ANSI entry point, so the name is marshalled as a single-byte string.
        /// </summary>
        [DllImport("Dnsapi.dll", EntryPoint = "DnsValidateName_A")]
        public static extern DNS_STATUS DnsValidateName([MarshalAs(UnmanagedType.LPStr)] string pszName, DNS_NAME_FORMAT dnsNameFormat);

        /// <summary>
        /// Validates an incoming machine name
        /// </summary>
        /// <param name="input"></param>
        /// <param name="message"></param>
        /// <returns></returns>
        public override bool Validate(string input, out string message)
        {
            if (String.IsNullOrWhiteSpace(input))
            {
                message = NotValidEmpty;
                return false;
            }

            DNS_STATUS DNSStatus = DNS_STATUS.ERROR_INVALID_NAME;
            bool returnValue = false;

            // Check for all numbers
            if (Regex.IsMatch(input, @"^\d+$"))
            {
                // An all-digit name such as "12345" is classed as numeric without calling the
                // native API, giving NotValidAllNumbers.
                DNSStatus = DNS_STATUS.DNS_ERROR_NUMERIC_NAME;
            }
            else
            {
                // Check with MS host name validator
                DNSStatus = DnsValidateName(input, DNS_NAME_FORMAT.DnsNameHostnameFull);
            }
            // Success and DNS_ERROR_NON_RFC_NAME both return true. The latter comes with
            // PossiblyValid, so callers can tell a conditional pass from Valid. Every other status
            // returns false.
            switch (DNSStatus)
            {
                case DNS_STATUS.ERROR_SUCCESS:
                    returnValue = true;
                    message = Valid;
                    break;
                case DNS_STATUS.ERROR_INVALID_NAME:
                    message = NotValidMachineName;
                    break;
                case DNS_STATUS.DNS_ERROR_INVALID_NAME_CHAR:
                    message = NotValidCharacter;
                    break;
                case DNS_STATUS.DNS_ERROR_NUMERIC_NAME:
                    message = NotValidAllNumbers;
                    break;
                case DNS_STATUS.DNS_ERROR_NON_RFC_NAME:
                    returnValue = true;
                    message = PossiblyValid;
                    break;
                default:
                    message = NotValidUnknown;
                    break;
            }
            return returnValue;
        }
    }
}
