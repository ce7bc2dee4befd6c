using System;
using System.IO.Ports;
using System.Text;
using System.Globalization;
using System.Diagnostics;
using System.Threading;
using System.IO;
using System.Text.RegularExpressions;
using Valberio.Equipment.NGC2D_1.Command;


namespace Valberio.Equipment.NGC2D_1
{
    /// <summary>
    /// Driver for the gauge controller over one serial port; the raw send and line-read methods are
    /// handed to Command so both paths share the same port.
    /// </summary>
    public class NGC2D
    {
        //Member Variables
        private SerialPort _SerialPort;

        private Stopwatch stopwatch;

        public virtual CommandClass Command { get; }

        public NGC2D() : this(new SerialPort()){}
        public NGC2D(SerialPort sp)
        {
            Command = new CommandClass(Send, Receive);
            _SerialPort = sp;
            // Latin-1 maps each byte to the char of the same value, so status bytes above 0x7F
            // survive as chars for the bit masking in GetStatusReport.
            _SerialPort.Encoding = Encoding.Latin1;
            // Replies are read line by line with ReadLine, which splits on CRLF; the same string
            // is appended by WriteLine in Write.
            _SerialPort.NewLine = "\r\n";
            // A missing reply line ends with a TimeoutException after one second instead of
            // blocking forever.
            _SerialPort.ReadTimeout = 1000;
            stopwatch = new Stopwatch();

        }

        public void Connect()
        {
            Connect(_SerialPort.PortName, _SerialPort.BaudRate);
        }

        public void Connect(string portName, int baudRate)
        {
            if (_SerialPort.IsOpen)
            {
                _SerialPort.Close();
            }
            _SerialPort.PortName = portName;
            _SerialPort.BaudRate = baudRate;
            _SerialPort.ReadTimeout = 1000;
            _SerialPort.Open();
        }

        public void Disconnect()
        {
            if (_SerialPort.IsOpen)
            {
                _SerialPort.Close();
            }
        }


        /// <summary>
        /// Used by the Command objects; stale input is discarded first so the next ReadLine sees
        /// only the reply to this message. Unlike Write it appends no newline and skips the 200 ms
        /// spacing.
        /// </summary>
        private void Send(string msg)
        {
            _SerialPort.DiscardInBuffer();
            _SerialPort.DiscardOutBuffer();
            _SerialPort.Write(msg);
            // Fixed pause after every command sent this way, before any reply is read.
            Thread.Sleep(100);
        }

        /// <summary>
        /// Reads exactly count lines; throws TimeoutException if fewer arrive within ReadTimeout
        /// each.
        /// </summary>
        private void Receive(int count, out string[] result)
        {
            result = new string[count];
            for (int i = 0; i < count; ++i)
            {
                result[i] = _SerialPort.ReadLine();
            }
        }

        #region Properties
        public bool PortOpen => _SerialPort.IsOpen;

        public string PortName
        {
            get
            {
                return _SerialPort.PortName;
            }
            set
            {
                // Changing the name closes an open port; it must be reopened for the new setting
                // to take effect.
                ClosePort();
                _SerialPort.PortName = value;
            }
        }

        public int BaudRate
        {
            get
            {
                return _SerialPort.BaudRate;
            }
            set
            {
                // Same as PortName: an open port is closed and not reopened.
                ClosePort();
                _SerialPort.BaudRate = value;
            }
        }

        public int ReadTimeout
        {
            get
            {
                return _SerialPort.ReadTimeout;
            }
            set
            {
                _SerialPort.ReadTimeout = value;
            }
        }

        public string NewLine
        {
            get
            {
                return _SerialPort.NewLine;
            }
            set
            {
                _SerialPort.NewLine = value;
            }
        }
        #endregion Properties

        public void OpenPort(string PortName, int BaudRate)
        {
            if (_SerialPort.IsOpen)
            {
                ClosePort();
            }

            _SerialPort.PortName = PortName;
            _SerialPort.BaudRate = BaudRate;
            _SerialPort.Open();
        }

        public void ClosePort()
        {
            if (_SerialPort != null && _SerialPort.IsOpen)
            {
                _SerialPort.Close();
            }
        }

        /// <summary>
        /// Enable or disable the pressure gauge controller remote mode. (NGC11 *R0/*C0)
        /// </summary>
        /// <param name="b">(True) Set pressure gauge controller to remote. =*C0. (False) Set pressure gauge controller to local. =*R0.</param>
        public void SetRemote(bool b)
        {
            if (b)
            {
                Write("*C0");
            }
            else
            {
                Write("*R0");
            }
        }

        /// <summary>
        /// Select ion gauge front panel control. (TC1000, NGC1000/11: *j0n)
        /// </summary>
        /// <param name="num">0 to select IG1, or 1 to select IG2.</param>
        public void SelectIg(int num)
        {
            // Negative values pass this check; 0 sends *j01 and 1 sends *j02.
            if (num > 1)
            {
                throw new ArgumentOutOfRangeException("Specify IG 0 or 1");
            }
            // The wire value is one-based while the argument is zero-based.
            ++num;
            Write("*j0" + num.ToString());
        }

        /// <summary>
        /// Start Ion Gauge (TC1000, NGC1000/11: *i0n)
        /// </summary>
        /// <param name="num">Selects ion gauge 1 or 2 (IG1 or IG2).</param>
        /// <param name="five">(0): Start at 1.0E-4 mbar. (1): Start at 5.0E-5 mbar.</param>
        public void StartIg(int num, bool five)
        {
            // The gauge is selected first, and Write spaces the two commands at least 200 ms
            // apart.
            SelectIg(num);
            Write("*i0" + (five ? "1" : "0"));
        }

        /// <summary>
        /// Stop the ion gauge (*o0)
        /// </summary>
        public void StopIg()
        {
            Write("*o0");
        }

        /// <summary>
        /// Starts or stops the bakeout procedure (NGC11: *b0n)
        /// </summary>
        /// <param name="state">Either starts or stops the bakeout procedure. NGC11 pressure gauge controller local program must be configured.</param>
        public void SetBake(bool state)
        {
            Write("*b0" + (state ? "1" : "0"));
        }

        /// <summary>
        /// Trip or reset the selected relay. (NGC11 *I0n or *O0n)
        /// </summary>
        /// <param name="relay">Selected relay device.</param>
        /// <param name="state">Either trips or clears the selected relay</param>
        public void SetRelay(Relays relay, bool state)
        {
            if (state)
            {
                // Relays.ToString gives the flag name, e.g. A sends *O0A; a combined value yields
                // a comma-separated name.
                Write("*O0" + relay.ToString());
            }
            else
            {
                Write("*I0" + relay.ToString());
            }   
        }

        /// <summary>
        /// Request the overall status of the pressure gauge controller. (NGC11: type $0, no interrupt)
        /// </summary>
        public StatusReport GetStatusReport()
        {
            // The status reply is five lines: the first carries four header chars, of which the
            // first three are read, ahead of the gauge fields, lines two to four are gauges only,
            // and the last holds the bake temperature ending in C.
            string[] masks = {
                                 @"(.{4})G([IMP])([12345])(.{1})(.{1})([\s0-9Ee\+\.\-]+),([TMP]{1})0$",
                                 @"G([IMP])([12345])(.{1})(.{1})([\s0-9Ee\+\.\-]+),([TMP]{1})0$",
                                 @"G([IMP])([12345])(.{1})(.{1})([\s0-9Ee\+\.\-]+),([TMP]{1})0$",
                                 @"G([IMP])([12345])(.{1})(.{1})([\s0-9Ee\+\.\-]+),([TMP]{1})0$",
                                 @"\s*(\d+)C$"
                             };
            var returnValue = new StatusReport();
            returnValue.Gauges = new GaugeRecord[4];

            Write("*S0"); //Request status
            for (int ndx = 0; ndx < 5; ++ndx)
            {
                // Singleline lets . match a status, error or relay byte of 0x0A as well.
                var regex = new Regex(masks[ndx], RegexOptions.Singleline);
                var line = _SerialPort.ReadLine();
                var match = regex.Match(line);
                if (match.Success)
                {
                    if (ndx < 4)
                    {
                        int offset = 0;

                        // Only the first line has the leading header group, so all gauge group
                        // indexes shift by one.
                        if (ndx == 0)
                        {
                            offset = 1;

                            int status = match.Groups[1].Value[0];
                            // Keeps only bits 0x10 and 0x40, the two States members.
                            returnValue.Status = (States) (status & 0x50);

                            int errors = match.Groups[1].Value[1];
                            // 0x0B keeps the three Errors flags 0x01, 0x02 and 0x08.
                            returnValue.Error = (Errors) (errors & 0x0B);

                            int relays = match.Groups[1].Value[2];
                            returnValue.Relays = (Relays) (relays & 0x0F);
                        }

                        var gauge = new GaugeRecord();
                        // The enum values are the ASCII letters themselves, so the char casts
                        // straight across; e.g. 'I' gives Ion.
                        gauge.Type = (GaugeType) match.Groups[1 + offset].Value[0];
                        // Likewise the gauge digit: '1' gives Ig1 and '5' gives Ig2.
                        gauge.Gauge = (Gauge) match.Groups[2 + offset].Value[0];

                        int gaugeStatus = match.Groups[3 + offset].Value[0];
                        gauge.Status = (GaugeStatus) (gaugeStatus & 0xFF);

                        int gaugeError = match.Groups[4 + offset].Value[0];
                        // 0xBF clears bit 0x40, which has no GaugeError member.
                        gauge.Error = (GaugeError) (gaugeError & 0xBF);
                        string press = match.Groups[5 + offset].Value;

                        // A blank pressure field, e.g. for a gauge that is off, is reported as
                        // 0.0.
                        if (string.IsNullOrWhiteSpace(press))
                        {
                            gauge.Pressure = 0.0;
                        }
                        else
                        {
                            // The device writes a dot, so it is parsed with the invariant culture.
                            gauge.Pressure = Convert.ToDouble(press, CultureInfo.InvariantCulture);
                        }

                        gauge.Units = (Units) match.Groups[6 + offset].Value[0];

                        returnValue.Gauges[ndx] = gauge;
                    }
                    else
                    {
                        returnValue.BakeTemperature = Convert.ToDouble(match.Groups[1].Value);
                    }
                }
                else
                {
                    // Any line not matching its mask aborts the whole report; the remaining lines
                    // stay unread in the port buffer.
                    throw new InvalidDataException();
                }
            }

            return returnValue;
        }

        /// <summary>
        /// Commands are spaced at least 200 ms after the previous non-status write; *S0 does not
        /// restart the timer, so status polls can follow each other without waiting.
        /// </summary>
        private void Write(string msg)
        {
            // Busy-waits in 20 ms steps while the last command is under 200 ms old.
            while (stopwatch.IsRunning && stopwatch.ElapsedMilliseconds < 200) { Thread.Sleep(20); }
            stopwatch.Stop();
            _SerialPort.WriteLine(msg);
            if(msg != "*S0")
            {
                stopwatch.Reset();
                stopwatch.Start();
            }
        }

        [Flags]
        public enum Errors : byte
        {
            /// <summary>Is set if any gauge error is present. Clearing this bit will also clear the gauge error bit of the gauge status byte.</summary>
            GaugeError = 0x01,
            /// <summary>Is set if gauge controller temperature in the NGC11 is too high. Can be reset when the temperature has dropped.</summary>
            OverTemperature = 0x02,
            /// <summary>Is set if gauge controller temperature in the NGC11 warning limit has been reached. Can be reset when the temperature has dropped.</summary>
            TemperatureWarning = 0x08
        }

        public enum Gauge : int
        {
            /// <summary>
            /// Values are ASCII digits so the wire char maps directly, '1' through '5'.
            /// </summary>
            Ig1 = '1',
            Pirani1,
            Pirani2,
            ActiveGauge,
            Ig2
        }

        [Flags]
        public enum GaugeError : int
        {
            /// <summary>Is set if gauge detects open circuit.</summary>
            OpenCircuit = 0x01,
            /// <summary>Is set if gauge detects over emission condition.</summary>
            OverEmission = 0x02,
            /// <summary>Is set if gauge detects under emission condition.</summary>
            UnderEmission = 0x04,
            /// <summary>Is set if gauge detects over pressure condition.</summary>
            OverPressure = 0x08,
            /// <summary>Is set if gauge reads interlocked or is waiting autostart.</summary>
            InterlockedOrWaitingAutostart = 0x10,
            /// <summary>Is set if gauge reads external interlock. This bit always reads zero for the IGx.</summary>
            ExternalInterlock = 0x20,
            /// <summary>Is set if gauge sensor is defective. This bit is not reset until after the filament or leads are fixed.</summary>
            FilamentOrLeads = 0x80,
        }

        public struct GaugeRecord
        {
            public GaugeType Type;

            public Gauge Gauge;

            public GaugeStatus Status;

            public GaugeError Error;

            public double Pressure;

            public Units Units;
        }

        [Flags]
        public enum GaugeStatus : int
        {
            /// <summary>Gauge cathode/heating element is operating normally.</summary>
            Operating = 0x01,
            /// <summary>Gauge is controlling bakeout.</summary>
            ControllingBakout = 0x04,
            /// <summary>If bit-mask is specified: gauge is degassing.</summary>
            Degassing = 0x08,
            /// <summary>Gauge is using filament 2 (IG only).</summary>
            Filament2 = 0x20,
            /// <summary>Ion gauge is disconnected by operator (IG only).</summary>
            IgDisconnected = 0x80,
        }

        public enum GaugeType : int
        {
            Ion = 'I',
            Pirani = 'P',
            Active = 'M'
        }

        [Flags]
        public enum Relays : int
        {
            A = 0x01,
            B = 0x02,
            C = 0x04,
            D = 0x08
        }

        [Flags]
        public enum States : byte
        {
            /// <summary>
            /// Zero-valued members cannot be tested with HasFlag; check the 0x10 and 0x40 bits
            /// instead.
            /// </summary>
            LocalMode = 0x00,
            RemoteMode = 0x10,
            Ig1Selected = 0x00,
            Ig2Selected = 0x40,
        }

        public struct StatusReport
        {
            public States Status;

            public Errors Error;

            public Relays Relays;

            public GaugeRecord[] Gauges;

            public double BakeTemperature;
        }

        public enum Units : int
        {
            Torr = 'T',
            Pascal = 'P',
            mBar = 'M',
        }
    }

}
