/*
 * Splits a semicolon-separated string of targets and passes each entry to
 * SourceBase.ValidateEntry, which accepts CIDR, IP with mask, IP range, single IP or machine name.
 * Every machine the validation yields is handed to the callback, while invalid entries are only
 * logged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DrameRex.Domain;
using Common.Logging;

namespace DrameRex.Business.Sources
{
    public class StringDelimitedSource : SourceBase
    {
		#region Fields

        private static readonly ILog Logger = LogManager.GetLogger("StringDelimitedSource");

		#endregion Fields

		#region Properties

        private string DelimitedList { get; set; }

        #endregion Properties

		#region Methods

        public StringDelimitedSource(string delimitedList)
        {
            DelimitedList = delimitedList;
        }

        public override async Task CollectMachines(Action<ITargetMachine> machineFound)
        {
            // A null, empty or whitespace-only list returns at once without calling the callback.
            if (string.IsNullOrWhiteSpace(DelimitedList))
            {
                return;
            }

            // RemoveEmptyEntries drops blanks, e.g. "a;;b;" gives "a" and "b"; entries are not
            // trimmed, so " b" reaches validation with its leading space.
            var machines = DelimitedList.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

            // All entries are handled in order inside one thread-pool task, so the callback runs
            // off the caller's thread.
            await Task.Run(() =>
                           {
                               foreach (var input in machines)
                               {
                                   // Catching per entry means an exception from validation or from
                                   // the callback is logged and the loop moves on to the next
                                   // entry.
                                   try
                                   {
                                       IList<ITargetMachine> validMachines = null;
                                       string message = null;

                                       // One entry can expand into many machines, e.g. a CIDR
                                       // entry yields one TargetMachine per address of its range.
                                       if (ValidateEntry(input, out validMachines, out message))
                                       {
                                           Logger.Debug($"Line input validation for \"{input}\" completed with:{Environment.NewLine}{message}");
                                           if (validMachines != null && validMachines.Any())
                                           {
                                               foreach (var machine in validMachines)
                                               {
                                                   machineFound(machine);
                                                   Logger.Info($"Adding machine \"{machine}\"");
                                               }
                                           }
                                       }
                                       else
                                       {
                                            Logger.Warn($"\"{input}\" is not a valid host name or IP Address");
                                        }
                                   }
                                   catch (Exception ex)
                                   {
                                       Logger.Error($"\"{input}\" could not be validated{Environment.NewLine}{ex}");
                                    }
                               }
                           });
        }
        #endregion Methods
    }
}
