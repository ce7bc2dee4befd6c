// Stand-in for the gauge controller, a serial device that is not here. It opens a pseudo-terminal,
// gives the slave's path as the port name and answers the driver's protocol on the master side
// from its own state.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Stubs
{
    public class Gauge
    {
        public char Type;
        public char Number;
        public int Status;
        public int Error;
        public double Pressure;
        public char Unit = 'M';
    }

    public class GaugeControllerStandIn : IDisposable
    {
        public Gauge Ig1 = new Gauge { Type = 'I', Number = '1' };
        public Gauge Ig2 = new Gauge { Type = 'I', Number = '5' };
        public Gauge Pirani1 = new Gauge { Type = 'P', Number = '2' };
        public Gauge Pirani2 = new Gauge { Type = 'P', Number = '3' };
        public Gauge Active = new Gauge { Type = 'M', Number = '4' };
        public bool Remote;
        public int SelectedIg = 1;
        public int Relays;
        public int Error;
        public int BakeTemperature;
        public bool SwitchedOn = true;

        public string SerialNumber = "";
        public double TotalTime, SlowFanTime, FailedFanTime, Fan1Time, Fan2Time, EmissionTime, DegasTime, BakeTime;
        public int DegasAborts, MaxAmbientTemp, Over40Events;

        public string PortName { get; }

        readonly int master;
        readonly int slave;
        readonly Thread thread;
        volatile bool stopping;

        public GaugeControllerStandIn()
        {
            master = posix_openpt(O_RDWR | O_NOCTTY);
            if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0)
            {
                throw new InvalidOperationException("No pseudo-terminal: errno " + Marshal.GetLastWin32Error());
            }
            PortName = Marshal.PtrToStringAnsi(ptsname(master));
            // Holding the slave open keeps the master readable while the driver closes and reopens
            // the port.
            slave = open(PortName, O_RDWR | O_NOCTTY);
            thread = new Thread(Serve) { IsBackground = true };
            thread.Start();
        }

        public void Dispose()
        {
            stopping = true;
            thread.Join();
            close(slave);
            close(master);
        }

        void Serve()
        {
            var pending = new List<byte>();
            var buffer = new byte[256];
            var poller = new PollFd { fd = master, events = POLLIN };
            while (!stopping)
            {
                if (poll(ref poller, 1, 50) <= 0)
                {
                    continue;
                }
                int count = (int)read(master, buffer, buffer.Length);
                if (count <= 0 || !SwitchedOn)
                {
                    continue;
                }
                pending.AddRange(new ArraySegment<byte>(buffer, 0, count));
                // A command is '*', a letter, the address and, for some, one argument; anything
                // else before a '*' (the CR LF that Write appends) is skipped.
                while (pending.Count > 0)
                {
                    if (pending[0] != '*')
                    {
                        pending.RemoveAt(0);
                        continue;
                    }
                    int length = pending.Count > 1 && "jibOI".IndexOf((char)pending[1]) >= 0 ? 4 : 3;
                    if (pending.Count < length)
                    {
                        break;
                    }
                    Answer(Encoding.Latin1.GetString(pending.GetRange(0, length).ToArray()));
                    pending.RemoveRange(0, length);
                }
            }
        }

        void Answer(string command)
        {
            Gauge ig = SelectedIg == 2 ? Ig2 : Ig1;
            char argument = command.Length > 3 ? command[3] : '0';
            switch (command[1])
            {
                case 'C': Remote = true; break;
                case 'R': Remote = false; break;
                case 'j': SelectedIg = argument - '0'; break;
                case 'i': ig.Status |= 0x01; break;
                case 'o': ig.Status &= ~0x01; break;
                case 'b': ig.Status = argument == '1' ? ig.Status | 0x04 : ig.Status & ~0x04; break;
                case 'O': Relays |= 1 << (argument - 'A'); break;
                case 'I': Relays &= ~(1 << (argument - 'A')); break;
                case 'E':
                    Error = 0;
                    foreach (var gauge in new[] { Ig1, Ig2, Pirani1, Pirani2, Active })
                    {
                        gauge.Error = 0;
                    }
                    break;
                case 'S':
                    int status = (Remote ? 0x10 : 0) | (SelectedIg == 2 ? 0x40 : 0);
                    Reply("" + (char)status + (char)Error + (char)Relays + ' ' + Field(ig),
                        Field(Pirani1), Field(Pirani2), Field(Active), BakeTemperature.ToString().PadLeft(3) + "C");
                    break;
                case '\u0003':
                    Reply("Usage:", "=n" + SerialNumber, "=T" + Hours(TotalTime), "=S" + Hours(SlowFanTime),
                        "=F" + Hours(FailedFanTime), "=1" + Hours(Fan1Time), "=2" + Hours(Fan2Time),
                        "=E" + Hours(EmissionTime), "=D" + Hours(DegasTime), "=B" + Hours(BakeTime),
                        "=O" + DegasAborts, "=M" + MaxAmbientTemp, "=W" + Over40Events);
                    break;
                case '\u0004':
                    TotalTime = SlowFanTime = FailedFanTime = Fan1Time = Fan2Time = EmissionTime = DegasTime = BakeTime = 0;
                    DegasAborts = Over40Events = 0;
                    break;
            }
        }

        static string Field(Gauge gauge)
        {
            string pressure = (gauge.Status & 0x01) != 0
                ? gauge.Pressure.ToString("0.00E+00", CultureInfo.InvariantCulture)
                : new string(' ', 8);
            return "G" + gauge.Type + gauge.Number + (char)gauge.Status + (char)gauge.Error + pressure + "," + gauge.Unit + "0";
        }

        static string Hours(double hours) => hours.ToString("0.00", CultureInfo.InvariantCulture);

        void Reply(params string[] lines)
        {
            byte[] bytes = Encoding.Latin1.GetBytes(string.Join("\r\n", lines) + "\r\n");
            write(master, bytes, bytes.Length);
        }

        const int O_RDWR = 0x2, O_NOCTTY = 0x100;
        const short POLLIN = 0x1;

        struct PollFd
        {
            public int fd;
            public short events;
            public short revents;
        }

        [DllImport("libc", SetLastError = true)] static extern int posix_openpt(int flags);
        [DllImport("libc", SetLastError = true)] static extern int grantpt(int fd);
        [DllImport("libc", SetLastError = true)] static extern int unlockpt(int fd);
        [DllImport("libc")] static extern IntPtr ptsname(int fd);
        [DllImport("libc", SetLastError = true)] static extern int open(string path, int flags);
        [DllImport("libc")] static extern int close(int fd);
        [DllImport("libc", SetLastError = true)] static extern int poll(ref PollFd fds, nuint count, int timeout);
        [DllImport("libc", SetLastError = true)] static extern nint read(int fd, byte[] buffer, nint count);
        [DllImport("libc", SetLastError = true)] static extern nint write(int fd, byte[] buffer, nint count);
    }
}
