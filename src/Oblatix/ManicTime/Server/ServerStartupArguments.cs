namespace Oblatix.ManicTime.Server;

/// <summary>
/// --data &lt;dir&gt; (default: Data beside the program), --json (console output as JSON lines),
/// --service (run as a Windows service).
/// </summary>
public class ServerStartupArguments
{
    public string DataDir { get; private set; } = Path.Combine(AppContext.BaseDirectory, "Data");

    public bool Json { get; private set; }

    public bool Service { get; private set; }

    public static ServerStartupArguments Parse(string[] args)
    {
        var arguments = new ServerStartupArguments();

        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--data" when i + 1 < args.Length:
                    arguments.DataDir = Path.GetFullPath(args[++i]);
                    break;
                case "--json":
                    arguments.Json = true;
                    break;
                case "--service":
                    arguments.Service = true;
                    break;
            }
        }

        return arguments;
    }
}
