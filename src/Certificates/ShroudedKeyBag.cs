/*
 * Declares a shrouded key bag type that adds nothing to RecipientIdentifier.
 */
namespace Certificates
{
	internal class ShroudedKeyBag : RecipientIdentifier
	{
		public ShroudedKeyBag()
		{
		}
	}
}
