/*
 * Makes Command send the fixed mnemonic *E0 through the inherited send delegate, reading nothing
 * back.
 */
namespace Valberio.Equipment.NGC2D_1.Command.ResetError
{
    public class ResetErrorClass : CommandTypeBase
    {
        public ResetErrorClass(CommandType sendMethod):base(sendMethod)
        {
        }

        protected override string Mnemonic { get { return "*E0"; } }
    }
}
