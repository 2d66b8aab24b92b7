/*
 * Parses a version argument, compares it with the version the previous run stored in the settings
 * folder, reports first run, update, same or older, then increments the run count and saves the
 * settings back.
 */
using OutfitTool.API1;
using OutfitTool.API1.Dto;

if (args.Length != 2)
{
    Console.Error.WriteLine("usage: SettingsExample <settings folder> <version>");
    return 1;
}

var manager = new SettingsManager<ExampleSettings>(args[0]);
ExampleSettings settings = manager.LoadSettings();

ModuleVersion version;
try
{
    version = ModuleVersion.FromString(args[1]);
}
catch (Exception ex) when (ex is ArgumentException or FormatException)
{
    Console.Error.WriteLine(ex.Message);
    return 1;
}

// The field default of empty text means no earlier run has stored a version.
if (settings.LastVersion == "")
{
    Console.WriteLine($"first run, version {version}");
}
else
{
    ModuleVersion stored = ModuleVersion.FromString(settings.LastVersion);
    if (version > stored)
        Console.WriteLine($"updated from {stored} to {version}");
    else if (version == stored)
        Console.WriteLine($"same version {version}");
    else
        Console.WriteLine($"older than {stored}");
}

settings.Runs++;
settings.LastVersion = version.ToString();
manager.SaveSettings(settings);
Console.WriteLine($"runs: {settings.Runs}");
return 0;

public class ExampleSettings
{
    public string LastVersion = "";

    public int Runs;
}
