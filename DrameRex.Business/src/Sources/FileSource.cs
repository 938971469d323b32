using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Common.Logging;
using DrameRex.Domain;

namespace DrameRex.Business.Sources
{
    public class FileSource : SourceBase
    {
        private static readonly ILog Logger = LogManager.GetLogger(nameof(FileSource));

        private string FileName { get; set; }

        public FileSource(string fileName)
        {
            FileName = fileName;
        }

        public override async Task CollectMachines(Action<ITargetMachine> machineFound)
        {
            // A null or empty name is also reported as a missing file.
            if (string.IsNullOrEmpty(FileName) || !File.Exists(FileName))
                throw new FileNotFoundException("Unable to locate specified file");

            string entry;
            string results;

            using (var reader = File.OpenText(FileName))
                while ((entry = await reader.ReadLineAsync()) != null)
                    try
                    {
                        if (ValidateEntry(entry, out IList<ITargetMachine> targets, out results))
                        {
                            Logger.Debug(
                                $"Line input validation for \"{entry}\" completed with:{Environment.NewLine}{results}");

                            // A valid entry may expand to no machines; it is skipped after the
                            // debug log.
                            if (targets == null || !targets.Any())
                                continue;

                            foreach (var target in targets)
                            {
                                machineFound(target);
                                Logger.Info($"Adding machine \"{target}\"");
                            }
                        }
                        else
                        {
                            Logger.Warn($"\"{entry}\" is not a valid host name or IP Address");
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception for one line, including one thrown by machineFound, lands
                        // here; the line's remaining targets are dropped and reading continues
                        // with the next line.
                        Logger.Error($"\"{entry}\" could not be validated{Environment.NewLine}{ex}");
                    }
        }
    }
}
