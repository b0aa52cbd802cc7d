/*
 * Fixed sizes and limits shared by the library.
 */
namespace LogViewLib{
	public class Constants
	{
		public const int IDs=8;
		public const int UserFlags=64;
		public const int ApplicationFlags=64;
		public const uint BlockSize=65536;
		public const int MaxShowObjects=8000;
	}
}
