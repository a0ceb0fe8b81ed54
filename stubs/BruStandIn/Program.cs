// Stands in for the BRU as a program: starts Bru on the address given and prints what happens.
using System.Net;
using System.Runtime.InteropServices;
using BruStandIn;

// Usage: BruStandIn <address> [numbers...]; numbers of 8 digits or more are lines, shorter ones free
// extensions. With no numbers: line 0312345678 and extensions 101 102 103.
if (args.Length == 0 || !IPAddress.TryParse(args[0], out var address) || args.Skip(1).Any(a => a.Length == 0 || !a.All(char.IsAsciiDigit)))
{
    Console.Error.WriteLine("usage: BruStandIn <address> [line numbers (8+ digits) and free extensions...]");
    return 2;
}
var numbers = args.Length > 1 ? args[1..] : ["0312345678", "101", "102", "103"];
var lines = numbers.Where(n => n.Length >= 8).ToList();
var extensions = numbers.Where(n => n.Length < 8).ToList();
var folder = Path.Combine(Path.GetTempPath(), "BruStandIn");

using var stop = new ManualResetEventSlim();
using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; stop.Set(); });
using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.Set(); });
new Thread(() => { while (Console.In.ReadLine() != null) { } stop.Set(); }) { IsBackground = true }.Start();

using (var bru = new Bru(address, lines, extensions, folder, text => Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {text}")))
{
    bru.Start();
    Console.WriteLine("Ctrl+C or end of input stops it.");
    stop.Wait();
}
Console.WriteLine("stopped");
return 0;
