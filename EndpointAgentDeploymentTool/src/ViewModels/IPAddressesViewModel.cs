/*
 * Turns free-text scan criteria into classified entries (single address, dash range, dotted mask,
 * CIDR prefix or machine name), keeps them in an observable list the dialog binds to, and converts
 * that list into scan sources on demand. AddCriteria passes the text to whatAreYou, which tries
 * the address, range, mask, CIDR and machine-name validators in turn and then falls back to
 * splitting on dashes and slashes by hand; it may prompt or alert through the injected message box
 * before adding. BuildSourcesBasedOnCriterias replaces Sources from whatever Criterias holds at
 * call time, so it must run after criteria are added; ResetList empties both lists. Reading an
 * entry's IsMachineNameValid property rewrites its isValid, canBeTriedAsMachineName and message
 * fields, so the order of such reads changes outcomes.
 */
using DrameRex.Business;
using DrameRex.Business.Validation;
using DrameRex.Domain;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Net;
using System.Linq;
using System.Windows.Input;
using System;
using System.Text.RegularExpressions;
using Common.Logging;

namespace EndpointAgentDeploymentTool.ViewModels
{
    public class IPAddressesViewModel : DialogViewModelBase  
    {
        /// <summary>
        /// Assigned from the constructor argument and used only by AddCriteria for the yes/no
        /// prompt and the alerts; a null argument makes AddCriteria fail only when it reaches one
        /// of those calls.
        /// </summary>
        private readonly IMessageBox messageBox = null;
        protected readonly ICommand cleaListCommand = null;
        protected readonly ICommand viewCommand = null;
        protected readonly ICommand viewEventsCommand = null;
        protected readonly ICommand removeCommand = null;
        protected readonly ObservableCollection<CriteriaResultValidated> criterias = null;
        protected readonly ICommand materializeCriteriasAndScanCommand = null;
        protected readonly IPAddresses myView = null;
        List<IPAddress> exclusionListOfIPs = new List<IPAddress>();
        public ObservableCollection<IPAddress> GetViewData { get; private set; } = null;
        /// <summary>
        /// Replaced by a new list on every BuildSourcesBasedOnCriterias call, so a reference taken
        /// from Sources before that call keeps pointing at the old list.
        /// </summary>
        List<ISource> sources = new List<ISource>();
        /// <summary>
        /// Backing field for the criteria text box; AddCriteria clears it only after a successful
        /// add, so rejected or declined text stays for the user to correct.
        /// </summary>
        String singleCriteria = String.Empty;


        /// <summary>
        /// Wires each command to a method: ViewCommand hands its string parameter to AddCriteria,
        /// RemoveCommand hands the selected entry to RemoveCriteria, ClearListCommand calls
        /// ResetList and the scan command calls BuildSourcesBasedOnCriterias.
        /// </summary>
        public IPAddressesViewModel(IMessageBox messageBox)
        {
            materializeCriteriasAndScanCommand = new ActionCommand { Action = new Action(() => { BuildSourcesBasedOnCriterias();  }) };
            viewCommand = new ActionWithParam<String>(new Action<String>((q) => { AddCriteria(q); }));
            criterias = new ObservableCollection<CriteriaResultValidated>();
            cleaListCommand = new ActionCommand { Action = new Action(() => { ResetList(); }) };
            removeCommand = new ActionWithParam<CriteriaResultValidated>(new Action<CriteriaResultValidated>((q) => { RemoveCriteria(q); }));
            GetViewData = new ObservableCollection<IPAddress>();

            exclusionListOfIPs.Add(IPAddress.Broadcast);
            exclusionListOfIPs.Add(IPAddress.Loopback);
            exclusionListOfIPs.Add(IPAddress.IPv6Loopback);
            this.messageBox = messageBox;
        }

        /// <summary>
        /// Static, so every instance of the view model logs through the same logger.
        /// </summary>
        static ILog Logger = LogManager.GetLogger("IPAddressViewModel");
        /// <summary>
        /// View Command. Add criteria that will be evaluate for scanning
        /// </summary>
        public ICommand ViewCommand
        {
            get { return this.viewCommand; }
        }
        public ICommand ViewEventsCommand
        {
            get { return this.viewEventsCommand; }
        }
        /// <summary>
        /// Clear all criterias
        /// </summary>
        public ICommand ClearListCommand
        {
            get { return this.cleaListCommand; }
        }

        /// <summary>
        /// Builds the sources from the criterias and closes the dialog
        /// </summary>
        public ICommand MaterializeCriteriasAndScanCommand { get { return this.materializeCriteriasAndScanCommand; } }

        /// <summary>
        /// Removes the a criteria from the UI
        /// </summary>
        public ICommand RemoveCommand { get { return this.removeCommand; } }

        /// <summary>
        /// Mutable result of classifying one expression. Which fields are filled depends on the
        /// branch that built it: a single address sets startIP and endIP to the same address, a
        /// dash range sets both ends, a dotted mask puts the mask itself into endIP, a CIDR entry
        /// sets startIP and cdir and leaves endIP null, and a name entry sets machineName.
        /// </summary>
        public class CriteriaResultValidated
        {
            /// <summary>
            /// BuildSourcesBasedOnCriterias passes this whole string to IPRangeSource for
            /// slash-masked entries; some failure branches in whatAreYou leave it null.
            /// </summary>
            public string OriginalString { get; set; }
            public bool isRange;
            public string message;
            public bool isValid;
            public bool canBeTriedAsMachineName;
            public IPAddress startIP;
            public IPAddress endIP;
            /// <summary>
            /// Prefix length from a "base/n" expression, between 1 and 32 when set by the
            /// hand-parsing path; stays 0 for every other kind of entry.
            /// </summary>
            public int cdir;
            public string machineName;

            /// <summary>
            /// Selects, in BuildSourcesBasedOnCriterias, between the start/end IPRangeSource
            /// constructor and the one that takes OriginalString.
            /// </summary>
            public bool isMaskedWithSlash;

            /// <summary>
            /// True only when startIP is set and equal to endIP; CIDR entries leave endIP null, so
            /// they report false here.
            /// </summary>
            public bool IsSingleIP
            {
                get
                {
                    return startIP != null ? startIP.Equals(endIP) : false;
                }
            }


            /// <summary>
            /// Not a pure query: runs the validator on machineName, overwrites message with the
            /// validator's out text, and sets both isValid and canBeTriedAsMachineName to the
            /// verdict. Callers read it to force that overwrite, and AddCriteria's conditions
            /// depend on those side effects.
            /// </summary>
            public bool IsMachineNameValid
            {
                get
                {
                    MachineNameValidator machineNameValidator = new MachineNameValidator();
                    if (machineNameValidator.Validate(machineName, out message) == true)
                    {
                        canBeTriedAsMachineName =isValid = true;
                        return true;
                    }
                    else
                    {
                        canBeTriedAsMachineName = isValid = false;
                        return false;
                    }
                }

            }

            public char[] disallowedCharsForMachineName = new char[] { '\\', '/', ':', '*', '?', '"', '<', '>', '|', '@', '~', ',', '!', '^', '&', '%', '_', '{', '}', '(', ')', '`', ' ' };

        }

        /// <summary>
        /// Collection of criteria added
        /// </summary>
        public ObservableCollection<CriteriaResultValidated> Criterias
        {
            get { return this.criterias; }
        }

        /// <summary>
        /// Materialized sources based on criterias
        /// </summary>
        public List<ISource> Sources
        {
            get
            {
                return this.sources;
            }
            private set { }
        }

        /// <summary>
        /// Example criteria to be added or removed for scan
        /// </summary>
        public String Example
        {
            get
            {
                return "Example: 10.10.1.1 | 10.10.2.1-10.10.2.99 | 10.1.1.1/8 or 10.1.1.1/255.255.255.0 | Host Name | Fqdn| IPv6";
            }
        }


        public String SingleCriteria
        {
            get
            {
                return singleCriteria;
            }
            set
            {
                this.singleCriteria = value;
                OnPropertyChanged("SingleCriteria");
            }
        }

        /// <summary>
        /// Tries to whatever the user intended to type and return an valid object that contains
        /// all relevant information. This object is later used to validate and scan
        /// </summary>
        /// <param name="expression">The IP/Machine name specification</param>
        /// <returns>An evaluated criteria result</returns>
        private CriteriaResultValidated whatAreYou(string expression)
        {
            // Holds the entry in branches that log the name verdict before returning it.
            CriteriaResultValidated returnValue = null;

            // Only a scratch target for TryParse in the four-part check below; its value is never
            // used.
            int octet = 0;
            IPValidator ipValidator = new IPValidator();
            string reasonValidatorFailedIPV4 = String.Empty;
            // Tried first, so an expression that would also pass as a machine name is classified
            // as an address; start and end are the same address, which makes IsSingleIP true
            // later.
            if(ipValidator.Validate(expression,out reasonValidatorFailedIPV4))
            {
                IPAddress ip = IPAddress.Parse(expression);
                return new CriteriaResultValidated()
                {
                    isRange = false,
                    isValid = true,
                    message = String.Concat("Valid Single IP Address: ", ip.ToString()),
                    startIP = ip,
                    endIP = ip,
                    OriginalString = expression
                };
            }

            IPRangeValidator iPRangeValidator = new IPRangeValidator();
            string reasonValidatorFailedIPRange = String.Empty;
            if (iPRangeValidator.Validate(expression, out reasonValidatorFailedIPRange))
            {
                 string[] ipRange = expression.Split(new char[] { '-' }, StringSplitOptions.RemoveEmptyEntries);
                IPAddress startIP = IPAddress.Parse(ipRange[0]);
                IPAddress endIP = IPAddress.Parse(ipRange[1]);
                return new CriteriaResultValidated()
                {
                    isRange = true,
                    isValid = true,
                    message = "Valid range with lower and upper boundries",
                    startIP = startIP,
                    endIP = endIP,
                    OriginalString = expression
                };
                
            }

            IPMaskValidator iPMaskValidator = new IPMaskValidator();
            string reasonValidatorFailedMask = String.Empty;
            if(iPMaskValidator.Validate(expression, out reasonValidatorFailedMask))
            {
                string[] ipMask = expression.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                IPAddress startIP = IPAddress.Parse(ipMask[0]);
                IPAddress endIP = IPAddress.Parse(ipMask[1]);
                return new CriteriaResultValidated()
                {
                    isRange = true,
                    isValid = true,
                    isMaskedWithSlash = true,
                    startIP = startIP,
                    endIP = endIP,
                    message = String.Concat("Range specified via a valid 255.255.255.255 type mask: ", expression),
                    OriginalString = expression
                };
            }

            CidrValidator cidrValidator = new CidrValidator();
            string cidrValidationMessage = String.Empty;
            if(cidrValidator.Validate(expression, out cidrValidationMessage))
            {
                string[] baseAndCdir = expression.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                var ip = IPAddress.Parse(baseAndCdir[0]);
                var cdir = int.Parse(baseAndCdir[1]);
                return new CriteriaResultValidated()
                {
                    isRange = true,
                    isValid = true,
                    isMaskedWithSlash = true,
                    startIP = ip,
                    cdir = cdir,
                    message = String.Concat("Range specified via a valid cdir mask: ", expression),
                    OriginalString = expression
                };
            }
            MachineNameValidator machineNameValidator = new MachineNameValidator();
            string msg = String.Empty;
            // Last validator tried; anything reaching the code below was rejected by all five
            // validators.
            if(machineNameValidator.Validate(expression,out msg))
            {
                return new CriteriaResultValidated()
                {
                    isValid = true,
                    canBeTriedAsMachineName =true,
                    message = "Valid machine name",
                    OriginalString = expression,
                    machineName = expression
                };
            }

            // From here the expression is parsed by hand. The split keeps empty parts, so "abc-"
            // still yields two parts, the second empty.
            string[] dashSplitted = expression.Split(new char[] { '-' });

            // Exactly one dash.
            if (dashSplitted != null && dashSplitted.Length == 2)
            {
                String token2Match = String.Empty;
                IPAddress startIP = null;
                IPAddress endIP = null;
                string strStartIP = dashSplitted[0].TrimEnd();
                token2Match = dashSplitted[1].TrimStart();
                // Both sides must parse as addresses, contain at least one dot but fewer than four
                // dot-separated parts, and not be IPv6, which matches shortened forms such as
                // "10.1-10.5" that IPAddress.TryParse still accepts.
                if (IPAddress.TryParse(strStartIP, out startIP) && IPAddress.TryParse(token2Match, out endIP) && strStartIP.Contains(".") && token2Match.Contains(".")
                    && strStartIP.Split(new char[] { '.' }).Length < 4 && (token2Match.Split(new char[] { '.' }).Length < 4) &&
                    startIP.AddressFamily != System.Net.Sockets.AddressFamily.InterNetworkV6 && endIP.AddressFamily != System.Net.Sockets.AddressFamily.InterNetworkV6)
                {
                    // Stores the addresses but also sets machineName to the whole expression;
                    // BuildSourcesBasedOnCriterias checks machineName first, so such an entry
                    // becomes a machine-name source, and the getter below decides isValid.
                    returnValue = new CriteriaResultValidated()
                    {
                        isRange = false,
                        machineName = expression,
                        isMaskedWithSlash = false,
                        startIP = startIP,
                        endIP = endIP,
                        message = reasonValidatorFailedIPRange,
                        OriginalString = expression
                    };
                    var isMachineNameValid = returnValue.IsMachineNameValid;
                    Logger.Info(f => f($"Expression {expression} is valid: {isMachineNameValid}"));
                    return returnValue;
                }
                else
                {
                    // First run of digits in the left side; it only counts when the whole
                    // expression starts with it, meaning the left side begins with digits.
                    string prefix = System.Text.RegularExpressions.Regex.Match(strStartIP, @"\d+").Value;
                    if (!string.IsNullOrEmpty(prefix) && expression.StartsWith(prefix))
                    {
                        // starts with a digit
                        // can still be a machine name
                        int[] digitSplit = prefix.Select((c, i) => (int)(Math.Pow(10, strStartIP.Length - i - 1) * (c - '0'))).ToArray(); ;
                        if (digitSplit != null && digitSplit.Any() && digitSplit.Count() > 1)
                        {
                            return new CriteriaResultValidated()
                            {
                                isRange = false,
                                isValid = false,
                                message = "Invalid range specification, the expression can't be used as a host name either.",
                                canBeTriedAsMachineName = false,
                                OriginalString = expression

                            };
                        }
                        else if (digitSplit != null && digitSplit.Any() && digitSplit.Count() == 1)
                        {
                            return new CriteriaResultValidated()
                            {
                                isRange = false,
                                isValid = true,
                                message = "Not a valid range, but could be considered as a host name",
                                canBeTriedAsMachineName = true,
                                machineName = expression,
                                OriginalString = expression
                            };
                        }
                        
                    }

                    int startIpInt = 0;
                    int endIpInt = 0;
                    // Both sides parse as integers, as in "5-10"; such input is refused both as a
                    // range and as a name.
                    if (int.TryParse(strStartIP, out startIpInt) && int.TryParse(token2Match, out endIpInt))
                    {
                        Logger.Error(e => e("A malformed range was specified: " + expression + ". Both boundries are integers and such expression not allowed to be a host name"));
                        return new CriteriaResultValidated()
                        {
                            isRange = false,
                            isValid = false,
                            message = "Not a valid IP Range",
                            canBeTriedAsMachineName = false,
                            OriginalString = expression
                        };
                    }
                    else
                    {
                        // Left side is an integer but the right is not; the element count equals
                        // the length of the left side, so a single character is accepted as a host
                        // name and anything longer, such as "-5", is rejected.
                        if (int.TryParse(strStartIP, out startIpInt))
                        {
                            var digits = strStartIP.Select((c, i) => (int)(Math.Pow(10, strStartIP.Length - i - 1) * (c - '0'))).ToArray();
                            if (digits != null && digits.Any() && digits.Length == 1)
                            {
                                return new CriteriaResultValidated()
                                {
                                    isRange = false,
                                    isValid = true,
                                    message = "Not a range, but could be considered as a host name",
                                    canBeTriedAsMachineName = true,
                                    OriginalString = expression
                                };
                            }
                            else if (digits != null && digits.Any() && digits.Length > 1)
                            {
                                return new CriteriaResultValidated()
                                {
                                    isRange = false,
                                    isValid = false,
                                    message = "Invalid range specification, the expression can't be used as a host name either.",
                                    canBeTriedAsMachineName = false,
                                    OriginalString = expression
                                };
                            }
                        }
                        else
                        {
                            // is still not digit
                            returnValue = new CriteriaResultValidated()
                            {
                                isRange = false,
                                isValid = true,
                                message = "Invalid range and the expression can be used for host name",
                                machineName = expression,
                                canBeTriedAsMachineName = true,
                                OriginalString = expression
                            };
                            // The getter replaces isValid with the machine-name validator's verdict.
                            _ = returnValue.IsMachineNameValid;
                            return returnValue;
                        }
                    }

                    Logger.Warn(w => w("A dash has been found in the expression " + expression + " but failed to parse as ip range"));
                    returnValue = new CriteriaResultValidated()
                    {
                        isRange = false,
                        isValid = false,
                        message = "Machine",
                        canBeTriedAsMachineName = true,
                        machineName = expression,
                        OriginalString = expression
                    };

                    var isMachineNameValid = returnValue.IsMachineNameValid;
                    Logger.Info(f => f($"Expression {expression} is valid: {isMachineNameValid}"));


                    return returnValue;
                }
            }
            else if (dashSplitted != null && dashSplitted.Length > 2)
            {
                returnValue = new CriteriaResultValidated
                {
                    isRange = false,
                    isValid = true,
                    message = "Machine",
                    machineName = expression,
                    canBeTriedAsMachineName = true,
                    OriginalString = expression
                };

                var isMachineNameValid = returnValue.IsMachineNameValid;
                Logger.Info(f => f($"Expression {expression} is valid: {isMachineNameValid}"));
                return returnValue;
            }

            // No dash, exactly four dot-separated parts and no slash. If any part is not an
            // integer it is reported as a malformed IPv4 address but still offered as a name; if
            // all four are integers the code falls through to the name fallback at the end.
            if (dashSplitted.Length == 1 && expression.Split(new char[] { '.' }).Length == 4 && !expression.Contains("/"))
            {
                string[] octets = expression.Split(new char[] { '.' });
                if (!octets.ToList().TrueForAll(q => { if (int.TryParse(q, out octet)) return true; else return false; }))
                {
                    returnValue = new CriteriaResultValidated
                    {
                        isValid = false,
                        message = "Malformed ip address v4",
                        canBeTriedAsMachineName = true,
                        machineName = expression
                    };
                    var isMachineNameValid = returnValue.IsMachineNameValid;
                    Logger.Info(f => f($"Expression {expression} is valid: {isMachineNameValid}"));
                    return returnValue;
                }

            }
            else if (expression.Contains("/"))
            {
                // Exactly one slash is handled here; two or more fall through to the name fallback
                // at the end.
                string[] slashSplitted = expression.Split(new char[] { '/' });
                if (slashSplitted != null && slashSplitted.Length == 2)
                {
                    String baseIp = String.Empty;
                    String maskOrCdir = string.Empty;
                    IPAddress ip = null;
                    IPAddress endIP = null;
                    int theCDir = 0;
                    baseIp = slashSplitted[0];
                    maskOrCdir = slashSplitted[1];
                    string[] baseIpSplit = expression.Split(new char[] { '.' });
                    if (baseIpSplit.Length < 4 || (!int.TryParse(maskOrCdir, out theCDir)) && theCDir > 32)
                    {
                        returnValue = new CriteriaResultValidated
                        {
                            isRange = false,
                            canBeTriedAsMachineName = false,
                            isValid = false,
                            message = "Not a valid ip/mask specification is invalid."
                        };
                        var isMachineNameValid = returnValue.IsMachineNameValid;
                        Logger.Info(f => f($"Expression {expression} is valid: {isMachineNameValid}"));
                        return returnValue;
                    }
                    // A base that does not parse as an address is rejected outright; the entry
                    // carries no machine name, so it cannot be offered as one.
                    if (!IPAddress.TryParse(baseIp, out ip))
                    {
                        Logger.Warn(w => w("The expression " + expression + " is not a valid ip/mask - failed to parse the base of the ip. Slashes are not allowed in machine names"));
                        return new CriteriaResultValidated()
                        {
                            isRange = false,
                            isValid = false,
                            message = "Not a valid ip/mask specification.",
                            OriginalString = expression
                        };
                    }


                    if (!string.IsNullOrEmpty(maskOrCdir) && !maskOrCdir.Contains('.') && baseIp.Split(new char[] { '.' }).Length == 4 && int.TryParse(maskOrCdir, out theCDir) && (theCDir > 0 && theCDir <= 32))
                    {
                        return new CriteriaResultValidated()
                        {
                            isRange = true,
                            isValid = true,
                            isMaskedWithSlash = true,
                            startIP = ip,
                            cdir = theCDir,
                            message = String.Concat("Range specified via a valid cdir mask: ", expression),
                            OriginalString = expression
                        };
                    }
                    else if (!string.IsNullOrEmpty(maskOrCdir) && !maskOrCdir.Contains('.') && (baseIp.Split(new char[] { '.' })).Length < 4)
                    {
                        return new CriteriaResultValidated()
                        {
                            isRange = false,
                            isValid = false,
                            isMaskedWithSlash = false,
                            canBeTriedAsMachineName = true,
                            machineName = expression,
                            message = String.Concat("Base IP Address is missing the 4 octets and is not IPV6: ", expression)
                        };
                    }

                    else if (!string.IsNullOrEmpty(maskOrCdir) && maskOrCdir.Contains('.') && (maskOrCdir).Split(new char[] { '.' }).Length == 4 && IPAddress.TryParse(maskOrCdir, out endIP))
                    {
                        return new CriteriaResultValidated()
                        {
                            isRange = true,
                            isValid = true,
                            isMaskedWithSlash = true,
                            startIP = ip,
                            endIP = endIP,
                            message = String.Concat("Range specified via a valid 255.255.255.255 type mask: ", expression),
                            OriginalString = expression
                        };
                    }
                    else
                    {
                        Logger.Warn(w => w("The expression " + expression + " is not a valid ip/mask"));
                        return new CriteriaResultValidated()
                        {
                            isRange = false,
                            isValid = false,
                            canBeTriedAsMachineName = false,
                            message = "Not a valid ip/mask specification",
                            OriginalString = expression
                        };
                    }

                }
            }

            // Fallback for everything not returned above, such as four integer parts the address
            // validator refused or several slashes; the entry is a name candidate and the getter
            // decides isValid.
            returnValue = new CriteriaResultValidated
            {
                isRange = false,
                isValid = true,
                message = "Machine",
                machineName = expression,
                OriginalString = expression
            };

            var isFallbackNameValid = returnValue.IsMachineNameValid;
            Logger.Info(f => f($"Expression {expression} is valid: {isFallbackNameValid}"));
            return returnValue;
        }
        public void AddCriteria(string expression)
        {
            // Empty or null input is ignored without a message; whitespace-only text is not caught
            // here.
            if (String.IsNullOrEmpty(expression))
                return;
            // "localhost" in any case is replaced by the IPv4 loopback text, so it is classified
            // as an address rather than as a name.
            if (expression.Equals("localhost", StringComparison.InvariantCultureIgnoreCase))
            {
                expression = IPAddress.Loopback.ToString();
            }
            var whatTheseGuys = whatAreYou(expression);

            //We know the criteria can't be validated, may be it is a machine name (and it could be valid)
            if(!whatTheseGuys.isValid && whatTheseGuys.canBeTriedAsMachineName && whatTheseGuys.IsMachineNameValid)
            {
                // Reaching this prompt means the getter in the condition returned true and already
                // set isValid to true, so answering Yes lets the entry pass the checks below and
                // be added.
                var tryAsMachineName = messageBox.YesNo("The specified criteria cannot be validated as a range specification, a masked ip, or a single ip. Would you like to add it as machine name?", "Search Criteria");
                if(tryAsMachineName==false)
                {
                    return;
                }
            }
            // Both conditions read IsMachineNameValid only when their left-hand tests pass,
            // because && short-circuits, and each read rewrites the flags. Trace: an entry with
            // isValid false and canBeTriedAsMachineName true whose name fails the validator ends
            // with both flags false, so this read fails again and it alerts with the validator's
            // message; if the read here passes instead, both flags become true and the entry is
            // added.
            if (!whatTheseGuys.isValid && !whatTheseGuys.canBeTriedAsMachineName && !whatTheseGuys.IsMachineNameValid)
            {
                messageBox.Alert(whatTheseGuys.message, "Search Criteria");
                
            }
            else if (!whatTheseGuys.isValid && !whatTheseGuys.canBeTriedAsMachineName)
            {
                messageBox.Alert(whatTheseGuys.message, "Search Criteria");
                
            }
            else
            {
                this.SingleCriteria = String.Empty;
                // No duplicate check: adding the same text twice adds two separate entries.
                criterias.Add(whatTheseGuys);
            }

        }

        /// <summary>
        /// Sources stays empty after this until BuildSourcesBasedOnCriterias runs again.
        /// </summary>
        public void ResetList()
        {
            criterias.Clear();
            sources.Clear();
        }

        /// <summary>
        /// The entry type does not override Equals, so only the exact instance held in the
        /// collection is removed; null or unknown entries are ignored.
        /// </summary>
        public void RemoveCriteria(CriteriaResultValidated criteriaToRemove)
        {
            if (criteriaToRemove == null || !criterias.Contains(criteriaToRemove))
                return;
            criterias.Remove(criteriaToRemove);
        }

        /// <summary>
        /// Checks each entry in a fixed order: a non-empty machineName wins even when addresses are
        /// also stored, then a single address, then a dash range by its start and end text, then a
        /// slash form by its original string. Entries matching none of these add no source, and
        /// DialogResult is set only once the list is complete.
        /// </summary>
        public void BuildSourcesBasedOnCriterias()
        {
            sources = new List<ISource>(criterias.Count());
            IPRangeService ipRangeService = new IPRangeService();
            criterias.ToList().ForEach((CriteriaResultValidated whoIamI) =>
            {
                if (!string.IsNullOrEmpty(whoIamI.machineName))
                {
                    //Its a machine name
                    sources.Add(new DrameRex.Business.Sources.SingleMachineSource(whoIamI.machineName));
                }
                else if (whoIamI.isValid && whoIamI.IsSingleIP)
                {
                    // machineName is always null or empty here, because entries with a name were
                    // handled by the first branch.
                    sources.Add(new DrameRex.Business.Sources.SingleMachineSource(whoIamI.startIP, whoIamI.machineName));
                }
                else if (whoIamI.isValid && whoIamI.isRange && !whoIamI.isMaskedWithSlash)
                {
                    // Reached by entries built from two parsed range ends, so both startIP and
                    // endIP are set.
                    sources.Add(new DrameRex.Business.Sources.IPRangeSource(ipRangeService, whoIamI.startIP.ToString(), whoIamI.endIP.ToString()));
                }
                else if (whoIamI.isValid && whoIamI.isRange && whoIamI.isMaskedWithSlash)
                {
                    // Covers both dotted-mask and CIDR entries; IPRangeSource receives the
                    // expression as typed, not the parsed values.
                    sources.Add(new DrameRex.Business.Sources.IPRangeSource(ipRangeService, whoIamI.OriginalString));
                }
            });

            // Set after Sources is fully built, so whatever reacts to the dialog result sees the
            // complete list.
            DialogResult = true;
        }

    }
}
