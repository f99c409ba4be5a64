namespace Oblatix.ManicTime.Shared.ConsoleWriting;

public enum ConsoleWriterEntryType
{
    Info,
    Error
}

/// <summary>
/// PartOfSeries writes without a line break, so the next entry continues the same line.
/// </summary>
public enum ConsoleLineEnding
{
    LastInSeries,
    PartOfSeries
}

public interface IConsoleWriterOutput
{
    void Write(ConsoleWriterEntryType entryType, string entry, ConsoleLineEnding lineEnding);
}

public class PlainConsoleWriterOutput : IConsoleWriterOutput
{
    public void Write(ConsoleWriterEntryType entryType, string entry, ConsoleLineEnding lineEnding)
    {
        // Errors go to stderr so they can be separated from normal output.
        TextWriter writer = entryType == ConsoleWriterEntryType.Error ? Console.Error : Console.Out;
        writer.Write(lineEnding == ConsoleLineEnding.LastInSeries ? entry + Environment.NewLine : entry);
    }
}

/// <summary>
/// Console output of the server: plain text by default, JSON lines with --json.
/// </summary>
public static class ConsoleWriter
{
    /// <summary>
    /// Replaceable; set it before anything is written so all output takes one form.
    /// </summary>
    public static IConsoleWriterOutput Output { get; set; } = new PlainConsoleWriterOutput();

    public static void Info(string message) => Output.Write(ConsoleWriterEntryType.Info, message, ConsoleLineEnding.LastInSeries);
}
