// Example host: does the part of Crestron Home that loads the driver (entry point, creation args,
// configuration, events, commands), and no more.
// Usage: Host <path to EvvoNia.HomeManager.CrestronDriver.dll> [key=value ...]
// Standard input: list | <controllerId> <commandId> [<param>=<value> ...] | quit
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.EntityModel.Logging;
using Crestron.DeviceDrivers.SDK;

// With no arguments it prints the usage and exits with code 2. The first argument is always the
// driver DLL, and any further arguments are configuration pairs.
if (args.Length < 1)
{
    Console.Error.WriteLine("Usage: Host <path to EvvoNia.HomeManager.CrestronDriver.dll> [key=value ...]");
    return 2;
}

// Carrega o assembly do driver e acha o ponto de entrada pelo atributo do assembly.
string dllPath = Path.GetFullPath(args[0]);
// The path is made absolute first, so the data directory below comes from the DLL's own folder and
// not from the working directory.
Assembly assembly = Assembly.LoadFrom(dllPath);
var entryAttribute = assembly.GetCustomAttribute<DriverAssemblyEntryPointAttribute>()
    ?? throw new InvalidOperationException("no DriverAssemblyEntryPoint attribute in " + dllPath);
// The entry-point type named by the attribute needs a public parameterless constructor for
// Activator.CreateInstance, and the cast throws if it is not a DriverAssemblyEntryPoint.
var entryPoint = (DriverAssemblyEntryPoint)Activator.CreateInstance(entryAttribute.EntryPointType);
string dataDir = Path.Combine(Path.GetDirectoryName(dllPath), "data");
DriverController controller = entryPoint.CreateDriverControllerInstance(
    new DriverControllerCreationArgs("hm-example", dataDir, new ConsoleLogger()));

// Subscreve antes de configurar.
controller.PropertyChanged += (id, propertyId, value) => Console.WriteLine(id + " " + propertyId + " = " + value);
// These handlers only print, and any notifications raised while ApplyConfiguration runs below
// already reach them.
controller.EventRaised += (id, eventId) => Console.WriteLine(id + " " + eventId + " = raised");
controller.DefinitionChanged += id => Console.WriteLine(id + " definition = changed");

// A configuração, como o instalador faria: valores String, o controlador converte.
var config = new Dictionary<string, DriverEntityValue?>();
// Index 0 is the DLL path, so pairs start at 1.
for (int i = 1; i < args.Length; i++)
{
    // Splitting at the first '=' keeps any later '=' in the value, so "a=b=c" gives key "a" and
    // value "b=c". The test eq > 0 rejects an empty key such as "=x", while "host=" gives an empty
    // value.
    int eq = args[i].IndexOf('=');
    if (eq > 0)
        config[args[i].Substring(0, eq)] = new DriverEntityValue(args[i].Substring(eq + 1));
    else
        Console.Error.WriteLine("ignored (not key=value): " + args[i]);
}
// A null result means the values were accepted; otherwise each entry names a rejected item and its
// reason.
IDictionary<string, string> errors = controller.ApplyConfiguration(config);
if (errors != null)
{
    foreach (var error in errors)
        Console.WriteLine("config error: " + error.Key + ": " + error.Value);
}

string line;
while ((line = Console.ReadLine()) != null)
{
    // A null separator array splits on any whitespace, and RemoveEmptyEntries drops the empty
    // words that runs of spaces would leave.
    string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0)
        continue;
    if (words[0] == "quit")
        break;
    if (words[0] == "list")
    {
        foreach (string id in controller.ControllerIds)
        {
            Console.WriteLine(id);
            var entity = controller.GetEntity(id);
            if (entity == null)
                continue;
            foreach (string propertyId in entity.PropertyIds)
            {
                DriverEntityValue? value = entity.GetPropertyValue(propertyId);
                string text = value?.ToString() ?? "null";
                // The UI definition is shown only as its length, for example "(5120 chars)",
                // instead of its full text.
                if (propertyId == "extension:uiDefinition")
                    text = "(" + text.Length + " chars)";
                Console.WriteLine(id + " " + propertyId + " = " + text);
            }
        }
        continue;
    }
    if (words.Length < 2)
    {
        Console.WriteLine("error: expected list, quit or <controllerId> <commandId> [<param>=<value> ...]");
        continue;
    }
    var target = controller.GetEntity(words[0]);
    if (target == null)
    {
        Console.WriteLine("error: unknown controller " + words[0]);
        continue;
    }
    var commandArgs = new Dictionary<string, DriverEntityValue>();
    // Unlike configuration pairs, words without '=' (or with an empty key) are dropped here
    // without any message.
    for (int i = 2; i < words.Length; i++)
    {
        int eq = words[i].IndexOf('=');
        if (eq > 0)
            commandArgs[words[i].Substring(0, eq)] = new DriverEntityValue(words[i].Substring(eq + 1));
    }
    // The entity reports the outcome through this callback, which prints either ok or the error
    // message.
    target.ExecuteCommand(words[1], commandArgs,
        result => Console.WriteLine(result.IsError ? "error: " + result.ErrorMessage : "ok"));
}

// This is reached on quit or at the end of input, and disposing the controller is the only
// cleanup.
controller.Dispose();
return 0;

/// <summary>
/// Escreve cada entrada do log do driver no console.
/// </summary>
internal sealed class ConsoleLogger : IDriverLogger
{
    public void Log(string controllerId, LogEntryLevel level, string message)
    {
        Console.WriteLine("[" + level + "] " + controllerId + ": " + message);
    }
}
