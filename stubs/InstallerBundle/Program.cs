// Stand-in of the Dalsavik release packaging, which can't be had: it makes the bundled installer. It copies the built
// installer's folder (and any other folder given, such as the launcher's build) into the output folder and appends to
// its TelleMex.Installer executable, in ClientBundle's format, the signed client release that the running stand-in
// portal serves: the objects, the index (manifest, signature, object offsets) as JSON, its length and "VELORAC1".
// Start: dotnet run --project stubs/InstallerBundle -- <release url> <output folder> <installer build folder> [folder ...]
using System.Text.Json;
using System.Text.Json.Nodes;

if (args.Length < 3)
{
    Console.Error.WriteLine("InstallerBundle <release url> <output folder> <installer build folder> [folder ...]");
    return 1;
}
using var http = new HttpClient { BaseAddress = new Uri(args[0].TrimEnd('/') + "/") };
byte[] manifest = await http.GetByteArrayAsync("manifest.json"), signature = await http.GetByteArrayAsync("manifest.sig");
foreach (var folder in args[2..])
    foreach (var file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
    {
        var target = Path.Combine(args[1], Path.GetRelativePath(folder, file));
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        File.Copy(file, target, true);
    }

var installer = Path.Combine(args[1], OperatingSystem.IsWindows() ? "TelleMex.Installer.exe" : "TelleMex.Installer");
await using var output = new FileStream(installer, FileMode.Append);
var objects = new List<object>();
foreach (var sha256 in JsonNode.Parse(manifest)!["files"]!.AsArray().Select(f => (string)f!["sha256"]!).Distinct())
{
    var offset = output.Position;
    await using (var body = await http.GetStreamAsync("objects/" + sha256))
        await body.CopyToAsync(output);
    objects.Add(new { sha256, offset, size = output.Position - offset });
}
var index = JsonSerializer.SerializeToUtf8Bytes(new { manifest = Convert.ToBase64String(manifest), signature = Convert.ToBase64String(signature), objects });
output.Write(index);
output.Write(BitConverter.GetBytes((long)index.Length));
output.Write("VELORAC1"u8);
Console.WriteLine($"{installer}: {objects.Count} client files bundled from {http.BaseAddress}");
return 0;
