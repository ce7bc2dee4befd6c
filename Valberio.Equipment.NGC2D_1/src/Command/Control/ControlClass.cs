/*
 * Makes Command send the fixed mnemonic *C0 through the inherited send delegate.
 */
namespace Valberio.Equipment.NGC2D_1.Command.Control
{
    public class ControlClass: CommandTypeBase
    {
        public ControlClass(CommandType sendMethod):base(sendMethod)
        {
        }

        protected override string Mnemonic { get { return "*C0"; } }
    }
}
