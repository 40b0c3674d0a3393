/*
 * Bundles a TripleElement and one UIntVector16; table builders copy Triple into entries and Single
 * into denominators.
 */
namespace Sftp
{
	
	internal class CompositeElement
	{
		public TripleElement Triple = new TripleElement();
		public UIntVector16 Single = new UIntVector16();
		
		public CompositeElement()
		{
		}
	}
}
