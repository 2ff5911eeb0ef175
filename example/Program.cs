// Does the host program's part: builds the configuration, creates TELVIRIXManager and calls one of its
// public methods by name with string arguments, through reflection, as the desktop host does.
// Usage: Example <storageDir> <apiAddress> <logLevel> <downloadMode> <simulatedPlatformId or -> <method> [arguments...]
using System;
using System.IO;
using System.Linq;
using TELVIRIX.CommonLib;
using TELVIRIX.Core.Common;
using TELVIRIX.Core.TELVIRIX;

var configuration = new TelvirixConfiguration(args[0],
    Enum.Parse<Logger.LoggerLevelOptions>(args[2]),
    new Uri(args[1]),
    Enum.Parse<TelvirixConfiguration.DownloadOption>(args[3]),
    args[4] == "-" ? null : args[4]);
var manager = new TELVIRIXManager(configuration);

string[] arguments = args.Skip(6).ToArray();
var method = typeof(TELVIRIXManager).GetMethods()
    .Where(m => m.Name == args[5])
    .Where(m => m.GetParameters().All(p => !p.IsOut) && m.GetParameters().Length >= arguments.Length &&
                m.GetParameters().Skip(arguments.Length).All(p => p.IsOptional))
    .OrderByDescending(m => m.GetParameters().All(p => p.ParameterType == typeof(string)))
    .First();
object[] values = method.GetParameters()
    .Select((p, i) => i < arguments.Length ? Convert.ChangeType(arguments[i], p.ParameterType) : p.DefaultValue)
    .ToArray();

var result = (IntPtr)method.Invoke(manager, values);
Console.WriteLine($"{result} {(ReturnCode)(int)result}");

// The host reads the answer of the cache-file overloads from the file
if (arguments.Length > 0 && arguments[0].EndsWith(".xml") && File.Exists(arguments[0]))
{
    Console.WriteLine(File.ReadAllText(arguments[0]));
}
