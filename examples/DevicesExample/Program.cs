// The library's example: dotnet run --project examples/DevicesExample -- <folder>
// Talks to each device at <folder>/<device>, as the stand-ins in stubs/DeviceStandIns make them.
using System;
using System.IO;
using System.IO.Ports;
using LORVARA.LordaRia.IO.Serial;
using LORVARA.LordaRia.Shared;

// Runs a demo sequence against three kinds of device, each opened at a path under the folder named
// by the first argument, or the current directory if none is given. One handler, which prints each
// exception's message, is shared by every driver. Each device is connected, used through awaited
// calls whose results are printed, disconnected, and disposed by its using block. The devices are
// therefore worked one after another. Both scanners are driven through their shared interface, so
// one loop serves them.
string folder = args.Length > 0 ? args[0] : ".";
var handler = new PrintingExceptionHandler();

using (var plc = new PLCCP1H(handler, Path.Combine(folder, "cp1h")))
{
    plc.Connect();
    Console.WriteLine($"CP1H WriteDM 0100 = 1234 (hex): {await plc.WriteDM(0, "100", "1234")}");
    Console.WriteLine($"CP1H ReadDM 0100 (decimal): {await plc.ReadDM(0, "100")}");
    Console.WriteLine($"CP1H ReadDMs 00FF..0101 (decimal): {string.Join(", ", await plc.ReadDMs(0, "FF", 3))}");
    plc.Disconnect();
}

ISerial2DScanner[] scanners =
{
    new KEYENCEScannerSR700(handler, Path.Combine(folder, "sr700")),
    new OMRONScannerV400(handler, Path.Combine(folder, "v400"), 115200, Parity.None, 8, StopBits.One, '\r')
};
foreach (ISerial2DScanner scanner in scanners)
{
    using (scanner)
    {
        scanner.Connect();
        string code;
        // Reads and prints codes until ReadCodeAsync returns null; that final null is printed as
        // "null" before the loop ends.
        do
        {
            code = await scanner.ReadCodeAsync();
            Console.WriteLine($"{scanner.GetType().Name} ReadCodeAsync: {code ?? "null"}");
        }
        while (code != null);
        scanner.Disconnect();
    }
}

using (var magDrive = new MagDrive1000(handler, Path.Combine(folder, "magdrive")))
{
    magDrive.Connect();
    magDrive.SetPower(850);
    Console.WriteLine($"MagDrive1000 SetPower 850 W, power: {await magDrive.GetRamPowerAsync()} W");
    await magDrive.SetFilamentCurrentPowerSettingAsync(2, 12.5);
    // The read value is divided by 10.0, so a read of 125 prints as 12.5 A.
    Console.WriteLine($"MagDrive1000 filament current setting 2 = 12.5 A, read: {await magDrive.GetEeFilamentCurrentPowerSettingAsync(2) / 10.0} A");
    await magDrive.SetClearAlarmsAsync();
    Console.WriteLine($"MagDrive1000 alarms cleared, read: {await magDrive.GetEeAlarmsAsync()}");
    Console.WriteLine($"MagDrive1000 temperature: {await magDrive.GetRamTemperatureAsync()}, address: {await magDrive.GetRamAddressAsync()}");
    magDrive.Disconnect();
}

/// <summary>
/// Prints only the message, not the exception type or stack trace.
/// </summary>
internal class PrintingExceptionHandler : IExceptionHandler
{
    public void Handle(Exception ex) => Console.WriteLine($"Exception: {ex.Message}");
}
