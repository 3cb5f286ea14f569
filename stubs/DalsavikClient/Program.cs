// Stand-in of the Dalsavik game client (OTClient), which can't be had: it shows what the launcher hands it
// (the --dalsavik-locale argument and the DALSAVIK_* variables) and stays open until it is closed.
Console.WriteLine("Dalsavik (stand-in client)");
foreach (var arg in args)
    Console.WriteLine("argument " + arg);
foreach (var pair in Environment.GetEnvironmentVariables().Cast<System.Collections.DictionaryEntry>()
             .Where(e => ((string)e.Key).StartsWith("DALSAVIK_", StringComparison.Ordinal)).OrderBy(e => (string)e.Key))
    Console.WriteLine(pair.Key + "=" + pair.Value);
Console.WriteLine("Enter or Ctrl+C closes the client.");
if (Console.IsInputRedirected) Thread.Sleep(Timeout.Infinite);
else Console.ReadLine();
