// Device stand-ins: dotnet run --project stubs/DeviceStandIns -- <folder> [code ...]
// Makes a socat pair <folder>/<device> (the driver's end) for each device and answers until it is stopped.
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using DeviceStandIns;

if (args.Length == 0)
{
    Console.Error.WriteLine("usage: DeviceStandIns <folder> [code ...]");
    return 1;
}

string folder = Directory.CreateDirectory(args[0]).FullName;
string[] codes = args.Skip(1).ToArray();
StandIn[] standIns =
{
    new Cp1hStandIn(folder),
    new CodeReaderStandIn(folder, "sr700", "\x02LON\x03\r", codes),
    new MagDriveStandIn(folder),
    new CodeReaderStandIn(folder, "v400", "M\r", codes)
};
var stop = new ManualResetEventSlim();
Action<PosixSignalContext> onStop = context =>
{
    context.Cancel = true;
    stop.Set();
};
using (PosixSignalRegistration.Create(PosixSignal.SIGINT, onStop))
using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, onStop))
{
    foreach (StandIn standIn in standIns)
        Console.WriteLine(standIn.PortName);
    Console.WriteLine("Answering; stop with Ctrl+C.");
    stop.Wait();
}
foreach (StandIn standIn in standIns)
    standIn.Dispose();
return 0;
