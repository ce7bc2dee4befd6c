/*
 * Wraps two delegates from the caller, one that sends a string and one that reads a given number
 * of reply lines, and hands them to one object per device command. Each command object keeps the
 * send delegate and passes its own fixed mnemonic through it when Command is called. Query objects
 * also keep the read delegate.
 */
namespace Valberio.Equipment.NGC2D_1.Command
{
    public class CommandClass
    {
        public CommandClass(CommandType sendMethod, QueryType receiveMethod)
        {
            _sendMethod = sendMethod;
            _recieveMethod = receiveMethod;

            // Invoke is passed as a method group because these delegate types and the nested ones
            // in CommandTypeBase and QueryTypeBase are distinct types, even though their
            // signatures match.
            Control = new Control.ControlClass(_sendMethod.Invoke);
            Release = new Release.ReleaseClass(_sendMethod.Invoke);
            ResetError = new ResetError.ResetErrorClass(_sendMethod.Invoke);
            EventLog = new EventLog.EventLogClass(_sendMethod.Invoke, _recieveMethod.Invoke);
        }

        CommandType _sendMethod;
        QueryType _recieveMethod;

        public virtual Control.ControlClass Control
        {
            get;
        }

        public virtual Release.ReleaseClass Release
        {
            get;
        }

        public virtual ResetError.ResetErrorClass ResetError
        {
            get;
        }

        public virtual EventLog.EventLogClass EventLog
        {
            get;
        }

        public delegate void CommandType(string msg);
        public delegate void QueryType(int count, out string[] received);
    }


    public abstract class CommandTypeBase
    {
        protected CommandType _sendMethod;
        protected abstract string Mnemonic { get; }

        public CommandTypeBase(CommandType sendMethod)
        {
            _sendMethod = sendMethod;
        }

        /// <summary>
        /// Sends only the mnemonic; nothing is read back here.
        /// </summary>
        public void Command()
        {
            _sendMethod(Mnemonic);
        }

        public delegate void CommandType(string msg);
    }

    public abstract class QueryTypeBase : CommandTypeBase
    {
        protected QueryType _recieveMethod;

        public QueryTypeBase(CommandType sendMethod, QueryType recieveMethod):base(sendMethod)
        {
            _recieveMethod = recieveMethod;
        }

        public delegate void QueryType(int count, out string[] received);
    }
}
