/*
 * Makes Command send the fixed mnemonic *R0 through the inherited send delegate.
 */
namespace Valberio.Equipment.NGC2D_1.Command.Release
{
    public class ReleaseClass : CommandTypeBase
    {
        public ReleaseClass(CommandType sendMethod):base(sendMethod)
        {
        }

        protected override string Mnemonic { get { return "*R0"; } }
    }
}
