// Starts the gauge controller stand-in with one plain set of values, prints its port and serves
// until Enter.
using System;
using Stubs;

using var device = new GaugeControllerStandIn
{
    Ig1 = { Pressure = 1.2E-07 },
    Ig2 = { Pressure = 3.4E-08 },
    Pirani1 = { Status = 0x01, Pressure = 1.0E-03 },
    Pirani2 = { Status = 0x01, Pressure = 2.5E-02 },
    Active = { Status = 0x01, Pressure = 1.1E-07 },
    BakeTemperature = 25,
    SerialNumber = "SN1234",
    TotalTime = 1520.25, Fan1Time = 1500.5, Fan2Time = 1498.75, EmissionTime = 312.4, BakeTime = 48,
    MaxAmbientTemp = 38,
};
Console.WriteLine(device.PortName);
Console.ReadLine();
