// Stand-in of the Dalsavik game client (OTClient), which can't be had: it shows what the launcher hands it
// (the --dalsavik-locale argument, the DALSAVIK_* variables and the permit read from the DALSAVIK_LAUNCH_PIPE pipe)
// and stays open until it is closed.
using System.IO.Pipes;

Console.WriteLine("Dalsavik (stand-in client)");
foreach (var arg in args)
    Console.WriteLine("argument " + arg);
foreach (var pair in Environment.GetEnvironmentVariables().Cast<System.Collections.DictionaryEntry>()
             .Where(e => ((string)e.Key).StartsWith("DALSAVIK_", StringComparison.Ordinal)).OrderBy(e => (string)e.Key))
    Console.WriteLine(pair.Key + "=" + pair.Value);
if (Environment.GetEnvironmentVariable("DALSAVIK_LAUNCH_PIPE") is { } pipeName)
{
    using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.In);
    pipe.Connect(60_000);
    Console.WriteLine("permit from DALSAVIK_LAUNCH_PIPE=" + new StreamReader(pipe).ReadLine());
}
Console.WriteLine("Enter or Ctrl+C closes the client.");
if (Console.IsInputRedirected) Thread.Sleep(Timeout.Infinite);
else Console.ReadLine();
