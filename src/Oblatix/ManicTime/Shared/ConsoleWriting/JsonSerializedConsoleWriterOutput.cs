/*
 * Writes console entries as single JSON lines holding the entry type and message. PartOfSeries
 * pieces accumulate in a shared buffer and are emitted together when a LastInSeries piece arrives;
 * a lock guards the buffer and the console write.
 */
using Newtonsoft.Json;

namespace Oblatix.ManicTime.Shared.ConsoleWriting;

public class JsonSerializedConsoleWriterOutput : IConsoleWriterOutput
{
    private readonly object _syncRoot = new object();

    private readonly System.Text.StringBuilder _continueOutputBuffer = new System.Text.StringBuilder();

    public void Write(ConsoleWriterEntryType entryType, string entry, ConsoleLineEnding lineEnding)
    {
        lock (_syncRoot)
        {
            // Entry types other than Error and Info are neither buffered nor written.
            switch (entryType)
            {
                case ConsoleWriterEntryType.Error:
                case ConsoleWriterEntryType.Info:
                    _continueOutputBuffer.Append(entry);
                    switch (lineEnding)
                    {
                        case ConsoleLineEnding.LastInSeries:
                            Console.WriteLine(JsonConvert.SerializeObject(new
                            {
                                Type = entryType.ToString(),
                                Message = _continueOutputBuffer.ToString()
                            }));

                            // Clearing readies the buffer for the next series; the emitted Type
                            // comes from the final piece only.
                            _continueOutputBuffer.Clear();
                            break;

                        case ConsoleLineEnding.PartOfSeries:
                            break;

                        default:
                            throw new ArgumentOutOfRangeException(nameof(lineEnding), lineEnding, null);
                    }
                    break;
            }
        }
    }
}
