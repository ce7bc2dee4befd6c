using System;
using System.Globalization;
using System.IO;
using System.Linq;
using GaugeControllerStandIn = Stubs.GaugeControllerStandIn;
using Valberio.Equipment.NGC2D_1;
using Xunit;
using static Valberio.Equipment.NGC2D_1.NGC2D;

namespace Tests
{
    /// <summary>
    /// Each test drives a real NGC2D through its SerialPort against a fresh stand-in device.
    /// </summary>
    public class NGC2DTests : IDisposable
    {
        /// <summary>
        /// The unit letters 'T' and 'P' test Torr and Pascal parsing. Both ion gauges keep Status
        /// 0, so their pressure fields go out as eight spaces until a gauge is started.
        /// </summary>
        readonly GaugeControllerStandIn device = new GaugeControllerStandIn
        {
            Ig1 = { Pressure = 1.2E-07 },
            Ig2 = { Pressure = 3.4E-08 },
            Pirani1 = { Status = 0x01, Pressure = 1.0E-03 },
            Pirani2 = { Status = 0x01, Pressure = 2.5E-02, Unit = 'T' },
            Active = { Status = 0x01, Pressure = 1.1E-07, Unit = 'P' },
            BakeTemperature = 25,
        };
        readonly NGC2D ngc = new NGC2D();

        public NGC2DTests()
        {
            ngc.Connect(device.PortName, 9600);
        }

        public void Dispose()
        {
            ngc.Disconnect();
            device.Dispose();
        }

        [Fact]
        public void ConnectOpensAndDisconnectOrNewPortNameCloses()
        {
            Assert.True(ngc.PortOpen);
            ngc.Disconnect();
            Assert.False(ngc.PortOpen);
            ngc.Connect(device.PortName, 9600);
            Assert.Equal(25, ngc.GetStatusReport().BakeTemperature);
            // Assigning PortName, even to the name already in use, is expected to close the port.
            ngc.PortName = device.PortName;
            Assert.False(ngc.PortOpen);
        }

        [Fact]
        public void RemoteFollowsSetRemoteAndTheBareCommands()
        {
            ngc.SetRemote(true);
            Assert.True(ngc.GetStatusReport().Status.HasFlag(States.RemoteMode));
            ngc.Command.Release.Command();
            Assert.False(ngc.GetStatusReport().Status.HasFlag(States.RemoteMode));
            ngc.Command.Control.Command();
            Assert.True(ngc.GetStatusReport().Status.HasFlag(States.RemoteMode));
        }

        [Fact]
        public void IonGaugeStartsAndStops()
        {
            ngc.SelectIg(1);
            ngc.StartIg(1, true);
            var report = ngc.GetStatusReport();
            Assert.True(report.Status.HasFlag(States.Ig2Selected));
            Assert.Equal(Gauge.Ig2, report.Gauges[0].Gauge);
            Assert.True(report.Gauges[0].Status.HasFlag(GaugeStatus.Operating));
            Assert.Equal(3.4E-08, report.Gauges[0].Pressure);

            // Stopping clears that bit, so the pressure field turns to blanks and should read back
            // as 0.0.
            ngc.StopIg();
            report = ngc.GetStatusReport();
            Assert.False(report.Gauges[0].Status.HasFlag(GaugeStatus.Operating));
            Assert.Equal(0.0, report.Gauges[0].Pressure);

            Assert.Throws<ArgumentOutOfRangeException>(() => ngc.SelectIg(2));
        }

        [Fact]
        public void BakeoutIsSetAndCleared()
        {
            // Bake applies to the selected ion gauge, here Ig1, as status bit 0x04, so it shows on
            // the first gauge in the report.
            ngc.SetBake(true);
            Assert.True(ngc.GetStatusReport().Gauges[0].Status.HasFlag(GaugeStatus.ControllingBakout));
            ngc.SetBake(false);
            Assert.False(ngc.GetStatusReport().Gauges[0].Status.HasFlag(GaugeStatus.ControllingBakout));
        }

        [Fact]
        public void RelaysAreSetAndCleared()
        {
            ngc.SetRelay(Relays.A, true);
            ngc.SetRelay(Relays.C, true);
            ngc.SetRelay(Relays.A, false);
            Assert.Equal(Relays.C, ngc.GetStatusReport().Relays);
            ngc.SetRelay(Relays.C, false);
            ngc.SetRelay(Relays.B, true);
            ngc.SetRelay(Relays.D, true);
            Assert.Equal(Relays.B | Relays.D, ngc.GetStatusReport().Relays);
        }

        [Fact]
        public void StatusReportReadsEveryGaugeAndHighBits()
        {
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            // Bytes of 0x80 lie above the ASCII range and should come back unchanged as
            // IgDisconnected and FilamentOrLeads. With bit 0x01 clear, the pressure should read
            // 0.0.
            device.Ig1.Status = 0x80;
            device.Ig1.Error = 0x80;
            var report = ngc.GetStatusReport();

            Assert.Equal(new[] { Gauge.Ig1, Gauge.Pirani1, Gauge.Pirani2, Gauge.ActiveGauge }, report.Gauges.Select(g => g.Gauge));
            Assert.Equal(new[] { GaugeType.Ion, GaugeType.Pirani, GaugeType.Pirani, GaugeType.Active }, report.Gauges.Select(g => g.Type));
            Assert.Equal(new[] { Units.mBar, Units.mBar, Units.Torr, Units.Pascal }, report.Gauges.Select(g => g.Units));
            Assert.Equal(new[] { 0.0, 1.0E-03, 2.5E-02, 1.1E-07 }, report.Gauges.Select(g => g.Pressure));
            Assert.Equal(25, report.BakeTemperature);
            Assert.Equal(GaugeStatus.IgDisconnected, report.Gauges[0].Status);
            Assert.Equal(GaugeError.FilamentOrLeads, report.Gauges[0].Error);
        }

        [Fact]
        public void StatusReportFailsOnSilenceAndOnAnUnknownUnit()
        {
            device.SwitchedOn = false;
            Assert.Throws<TimeoutException>(() => ngc.GetStatusReport());

            device.SwitchedOn = true;
            device.Active.Unit = 'X';
            Assert.Throws<InvalidDataException>(() => ngc.GetStatusReport());
        }

        [Fact]
        public void ResetErrorClearsTheErrorBytes()
        {
            device.Error = 0x02;
            device.Pirani1.Error = 0x01;
            var report = ngc.GetStatusReport();
            Assert.Equal(Errors.OverTemperature, report.Error);
            Assert.Equal(GaugeError.OpenCircuit, report.Gauges[1].Error);

            ngc.Command.ResetError.Command();
            report = ngc.GetStatusReport();
            Assert.Equal((Errors)0, report.Error);
            Assert.Equal((GaugeError)0, report.Gauges[1].Error);
        }

        [Fact]
        public void EventLogIsQueriedAndReset()
        {
            device.SerialNumber = "SN1234";
            device.TotalTime = 1520.25;
            device.DegasAborts = 3;
            device.MaxAmbientTemp = 38;
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            var log = ngc.Command.EventLog.Query();
            Assert.Equal("SN1234", log.SerialNumber);
            Assert.Equal(1520.25, log.TotalOperatingTime);
            Assert.Equal(3, log.NumDegasOverPressureAborts);
            Assert.Equal(38, log.MaxAmbientTemp);
            Assert.False(log.IsReset());

            ngc.Command.EventLog.Reset();
            log = ngc.Command.EventLog.Query();
            Assert.True(log.IsReset());
            Assert.Equal(38, log.MaxAmbientTemp);

            // An empty serial number leaves the '=n' line with no value, and the query should
            // reject it.
            device.SerialNumber = "";
            Assert.Throws<InvalidDataException>(() => ngc.Command.EventLog.Query());
        }
    }
}
