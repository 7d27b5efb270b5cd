using Setup.Core.Install;

// Installs the base apps a Store reports missing into an instance root, printing each
// progress line as it is reported.
if (args.Length != 5)
{
    Console.Error.WriteLine(
        "usage: <storeBaseUrl> <instanceRoot> <instanceId> <instanceJwt> <storePublicKeyBase64>");
    return 2;
}

var result = await new StoreAppInstaller(new HttpClient()).InstallAsync(
    args[0], args[1], args[2], args[3], args[4],
    new ConsoleProgress(), CancellationToken.None);
if (!result.Success)
{
    Console.WriteLine(result.Error);
    return 1;
}

foreach (var app in result.Installed)
{
    Console.WriteLine($"{app.Name} {app.Version}");
}
return 0;

/// <summary>Writes each report at once, so lines keep the order they were reported in.</summary>
internal sealed class ConsoleProgress : IProgress<string>
{
    public void Report(string value)
    {
        Console.WriteLine(value);
    }
}
