using System.Net;
using Oblatix.ManicTime.Shared.ConsoleWriting;

namespace Server.Tests;

public class StartStopTests
{
    [Fact]
    public async Task ServerStartsAnswersAndStops()
    {
        using var server = TestServer.Start();

        var response = await server.Client().GetAsync("/no-such-page");

        Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
        // SQLite counts as long; a Users table shows startup created the schema.
        Assert.Equal(1L, server.Scalar<long>("SELECT count(*) FROM sqlite_master WHERE name = 'Users'"));
        // Stop runs inside the capture; Dispose calls it again, which then does nothing.
        var output = CaptureConsole(server.Stop);

        Assert.Contains("stopped.", output);
        Assert.Contains("Application stopped.", server.Log);
        Assert.Contains("Profiler: WebHostController.Stop", server.Log);
    }

    [Fact]
    public void JsonOutputWritesOneObjectPerSeries()
    {
        var previous = ConsoleWriter.Output;
        ConsoleWriter.Output = new JsonSerializedConsoleWriterOutput();
        try
        {
            var output = CaptureConsole(() =>
            {
                // Parts of a series are joined into one JSON object, written when the last part
                // arrives.
                ConsoleWriter.Output.Write(ConsoleWriterEntryType.Error, "Disk ", ConsoleLineEnding.PartOfSeries);
                ConsoleWriter.Output.Write(ConsoleWriterEntryType.Error, "full", ConsoleLineEnding.LastInSeries);
                ConsoleWriter.Info("Server stopped.");
            });

            Assert.Equal(
                ["""{"Type":"Error","Message":"Disk full"}""", """{"Type":"Info","Message":"Server stopped."}"""],
                output.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries));
        }
        finally
        {
            ConsoleWriter.Output = previous;
        }
    }

    /// <summary>
    /// Console.Out is restored even if the action throws, so later tests write to the real console.
    /// </summary>
    internal static string CaptureConsole(Action action)
    {
        var previous = Console.Out;
        var writer = new StringWriter();
        Console.SetOut(writer);
        try
        {
            action();
        }
        finally
        {
            Console.SetOut(previous);
        }

        return writer.ToString();
    }
}
