/*
 * Checks with a fixed key that Encrypt zero-pads a 5-byte input to one 16-byte block, that Decrypt
 * returns that padded block, and that a 15-byte input gives null.
 */
using PrinoRel;
using Xunit;

namespace OT7FileUploaderLib.Tests
{
	public class clsAESTests
	{
		[Fact]
		public void EncryptPadsWithZerosAndDecryptTakesWholeBlocksOnly()
		{
			byte[] key = { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16 };
			byte[] plain = { 0x4F, 0x54, 0x37, 0x99, 0xFF };
			clsAES AES = new clsAES(key);

			byte[] cipher = AES.Encrypt(plain);

			byte[] expected = new byte[16];
			plain.CopyTo(expected, 0);
			Assert.Equal(16, cipher.Length);
			Assert.Equal(expected, AES.Decrypt(cipher));
			Assert.Null(AES.Decrypt(new byte[15]));
		}
	}
}
