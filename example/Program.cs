/*
 * Routes license messages to a console interactor, prints the device ID and tries to load a device
 * license from the first argument, falling back to license.dlic2. It then prints the resulting
 * license state and calls two gated methods. Refusals from loading and from Export are caught and
 * printed, so the program runs to its end either way.
 */
using ObdeLor;
using System;
using System.Threading.Tasks;

License.OnMessage = Interact.ShowMessage;
Interact.AddInteractor(new ConsoleInteractor());
Console.WriteLine("Device ID: " + License.GetDeviceID());
try
{
    License.LoadDeviceLicense(args.Length > 0 ? args[0] : "license.dlic2");
}
catch (Exception e)
{
    Console.WriteLine("Refused: " + e.Message);
}
Console.WriteLine($"Content={License.Content} Source={License.Source}");
Console.WriteLine(Report.Greet("licensed user"));
try
{
    Console.WriteLine(Report.Export());
}
catch (Exception e)
{
    Console.WriteLine("Blocked: " + e.Message);
}

[Feature(name = "Report")]
public class Report
{
    [LicenseOrSlow, Slow(timeout = 0, OnBadLicenseArgI = 0, OnBadLicenseArg = "trial user")]
    public static string Greet(string who) => "Hello, " + who;

    [LicenseOrBlock, LicenseDetail(trialMinutes = 0)]
    public static string Export() => "Report exported";
}

// Shows a message on the console; it is done at once, so there is nothing to cancel.
class ConsoleInteractor : Interact.Interactor, Interact.Interactor.IMutex
{
    public override (Task, IMutex) ShowMessage(string message)
    {
        Console.WriteLine("[console interactor] " + message);
        return (Task.CompletedTask, this);
    }

    public void Cancel()
    {
    }
}
