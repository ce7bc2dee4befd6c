/*
 * Reads and parses the controller's usage event log. EventLogClass sends its mnemonic through the
 * shared send delegate, reads a fixed block of reply lines through the receive delegate, and pulls
 * each field out with a per-line regex into an EventLog record. Reset sends a different control
 * string and reads no reply, and EventLog.IsReset lets a caller check afterwards that the counters
 * read zero. A reply line that doesn't fit its pattern stops the parse with InvalidDataException.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.IO;

namespace Valberio.Equipment.NGC2D_1.Command.EventLog
{
    public class EventLogClass : QueryTypeBase
    {
        /// <summary>
        /// The base stores both delegates and this class keeps no state of its own, so every call
        /// goes through whatever port the delegates are bound to.
        /// </summary>
        public EventLogClass(CommandType sendMethod, QueryType recieveMethod):base(sendMethod, recieveMethod)
        {
        }

        /// <summary>
        /// Sends the log query and expects exactly 13 reply lines, starting with the literal
        /// Usage:; any field line that fails its pattern throws InvalidDataException.
        /// </summary>
        public EventLog Query()
        {
            // Sends the same Mnemonic that the inherited Command() would send, so the query and
            // its reply read happen in one call.
            _sendMethod(Mnemonic);
            String[] result;
            // Receive fills exactly 13 slots or throws TimeoutException when a line misses
            // ReadTimeout, so indexes 0 to 12 below always exist.
            _recieveMethod(13, out result);

            var log = new EventLog();

            // An exact string comparison, so a header with trailing spaces or an extra char is
            // rejected here.
            if(result[0] != "Usage:"){
                throw new InvalidDataException();
            }

            // Everything after =n to the end of the line is kept, e.g. =nAB12 gives AB12; ReadLine
            // has already stripped the CRLF.
            log.SerialNumber = GetMatch(result[1], "=n(.+)").Groups[1].Value;
            // The unescaped dot matches any char, so the number keeps exactly two digits after its
            // separator; the device writes a dot, so it is parsed with the invariant culture.
            log.TotalOperatingTime = Convert.ToDouble(GetMatch(result[2], "=T(\\d+.\\d{2})").Groups[1].Value, CultureInfo.InvariantCulture);
            log.TotalOperatingTimeSlowFan = Convert.ToDouble(GetMatch(result[3], "=S(\\d+.\\d{2})").Groups[1].Value, CultureInfo.InvariantCulture);
            log.TotalOperatingTimeFailedFan = Convert.ToDouble(GetMatch(result[4], "=F(\\d+.\\d{2})").Groups[1].Value, CultureInfo.InvariantCulture);
            log.TotalFanTime1 = Convert.ToDouble(GetMatch(result[5], "=1(\\d+.\\d{2})").Groups[1].Value, CultureInfo.InvariantCulture);
            log.TotalFanTime2 = Convert.ToDouble(GetMatch(result[6], "=2(\\d+.\\d{2})").Groups[1].Value, CultureInfo.InvariantCulture);
            log.TotalEmissionTime = Convert.ToDouble(GetMatch(result[7], "=E(\\d+.\\d{2})").Groups[1].Value, CultureInfo.InvariantCulture);
            log.TotalDegasTime = Convert.ToDouble(GetMatch(result[8], "=D(\\d+.\\d{2})").Groups[1].Value, CultureInfo.InvariantCulture);
            log.TotalBakeTime = Convert.ToDouble(GetMatch(result[9], "=B(\\d+.\\d{2})").Groups[1].Value, CultureInfo.InvariantCulture);
            // Integer fields accept digits only, so a sign or a decimal point stops the match. A
            // digit string too long for an int throws OverflowException from Convert rather than
            // InvalidDataException.
            log.NumDegasOverPressureAborts = Convert.ToInt32(GetMatch(result[10], "=O(\\d+)").Groups[1].Value);
            log.MaxAmbientTemp = Convert.ToInt32(GetMatch(result[11], "=M(\\d+)").Groups[1].Value);
            log.NumberOfOver40Events = Convert.ToInt32(GetMatch(result[12], "=W(\\d+)").Groups[1].Value);

            return log;
        }

        public void Reset()
        {
            // Resets the usage log; no reply is read, so a later Query should confirm it with
            // IsReset.
            _sendMethod("*" + '\u0004' + "0");
        }
 
        protected override string Mnemonic { get { return "*" + '\u0003' + "0"; } }

        /// <summary>
        /// The patterns are unanchored, so a field may sit anywhere in its line and the first match
        /// wins. A new Regex is built on every call.
        /// </summary>
        Match GetMatch(string input, string regexExpression)
        {
            Regex re = new Regex(regexExpression);
            Match match = re.Match(input);
            if (match.Success)
            {
                return match;
            }
            else
            {
                // A failed match throws the same exception type as a bad header, so callers handle
                // one type for malformed replies.
                throw new InvalidDataException();
            }
                    
        }
    }

    /// <summary>
    /// A plain record filled by Query. Times are doubles with the two decimals as sent, and
    /// counters are ints.
    /// </summary>
    public class EventLog
    {
        public string SerialNumber
        {
            get;
            set;
        }

        public double TotalOperatingTime
        {
            get;
            set;
        }
        public double TotalOperatingTimeSlowFan
        {
            get;
            set;
        }
        public double TotalOperatingTimeFailedFan
        {
            get;
            set;
        }
        public double TotalFanTime1
        {
            get;
            set;
        }
        public double TotalFanTime2
        {
            get;
            set;
        }
        public double TotalEmissionTime
        {
            get;
            set;
        }
        public double TotalDegasTime
        {
            get;
            set;
        }
        public double TotalBakeTime
        {
            get;
            set;
        }
        public int NumDegasOverPressureAborts
        {
            get;
            set;
        }
        public int MaxAmbientTemp
        {
            get;
            set;
        }
        public int NumberOfOver40Events
        {
            get;
            set;
        }
        /// <summary>
        /// MaxAmbientTemp and SerialNumber are left out, as a reset log is judged only by its
        /// counters and times.
        /// </summary>
        public bool IsReset()
        {
            // Exact equality holds here because a zeroed field such as 0.00 parses to exactly 0.0.
            if(TotalOperatingTime == 0.0
                && TotalOperatingTimeSlowFan == 0.0
                && TotalOperatingTimeFailedFan == 0.0
                && TotalFanTime1 == 0.0
                && TotalFanTime2 == 0.0
                && TotalEmissionTime == 0.0
                && TotalDegasTime == 0.0
                && TotalBakeTime == 0.0
                && NumDegasOverPressureAborts == 0
                && NumberOfOver40Events == 0)
            {
                return true;
            }
            return false;
        }
    }
}
