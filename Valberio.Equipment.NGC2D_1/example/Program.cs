// Goes through the driver's jobs against the gauge controller on the port named on the command
// line, printing what comes back.
using System;
using Valberio.Equipment.NGC2D_1;

var ngc = new NGC2D();
// The port name is the first command-line argument; without one, args[0] throws before anything is
// sent to the controller.
ngc.Connect(args[0], 9600);
ngc.SetRemote(true);
ngc.SelectIg(0);
ngc.StartIg(0, true);
Print(ngc.GetStatusReport());
ngc.SetRelay(NGC2D.Relays.A, true);
ngc.SetBake(true);
// Printed again after the relay and bake changes so the two reports can be compared.
Print(ngc.GetStatusReport());

var log = ngc.Command.EventLog.Query();
// Reflection lists every public property of the returned log, whatever type it is.
foreach (var property in log.GetType().GetProperties())
{
    Console.WriteLine(property.Name + ": " + property.GetValue(log));
}
ngc.Command.EventLog.Reset();
Console.WriteLine("IsReset: " + ngc.Command.EventLog.Query().IsReset());

ngc.StopIg();
ngc.Command.ResetError.Command();
ngc.Command.Release.Command();
ngc.Disconnect();

static void Print(NGC2D.StatusReport report)
{
    foreach (var gauge in report.Gauges)
    {
        // The E2 format shows pressure in scientific notation with two decimals, so 1.2E-07 prints
        // as 1.20E-007.
        Console.WriteLine($"{gauge.Gauge} ({gauge.Type}): status {gauge.Status}, error {gauge.Error}, pressure {gauge.Pressure:E2} {gauge.Units}");
    }
    Console.WriteLine($"Bake temperature {report.BakeTemperature} C, relays {report.Relays}, status {report.Status}, errors {report.Error}");
}
