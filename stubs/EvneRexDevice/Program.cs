// Runs the EvneRex device stand-in (not a device: see EvneRexDevice.cs) until Ctrl+C or SIGTERM.
// Usage: dotnet run --project stubs/EvneRexDevice [link-path]
// It prints the pseudo-terminal's path; with link-path it also makes a symbolic link there.
using System.Runtime.InteropServices;

using var device = new EvneRexDevice.EvneRexDevice(EvneRexDevice.EvneRexDevice.DefaultDescription());
if (args.Length > 0)
{
    File.Delete(args[0]);
    File.CreateSymbolicLink(args[0], device.PortPath);
}
Console.WriteLine(device.PortPath);
Console.Out.Flush();
using var stop = new ManualResetEventSlim();
using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.Set(); });
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
stop.Wait();
if (args.Length > 0)
    File.Delete(args[0]);
