// Stand-in for Xceed.Zip.EncryptionMethod: Compatible is the traditional PKZip cipher, WinZipAes is AES-256.
namespace Xceed.Zip
{
	public enum EncryptionMethod
	{
		Compatible = 0,
		WinZipAes = 1
	}
}
