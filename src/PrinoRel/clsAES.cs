/*
 * Wraps Rijndael with a 128-bit key and block in ECB mode with zero padding, so input is padded to
 * whole 16-byte blocks; the uploader uses Encrypt for its session key reply.
 */
using System;
using System.Security.Cryptography;

namespace PrinoRel
{
	public class clsAES
	{
		RijndaelManaged RM;
		ICryptoTransform Encryptor;
		ICryptoTransform Decryptor;

		// Class constructor
		public clsAES(byte[] Key)
		{
			RM = new RijndaelManaged();
			RM.Mode = CipherMode.ECB;
			RM.KeySize = 128;
			RM.BlockSize = 128;
			RM.Padding = PaddingMode.Zeros;
			Encryptor = RM.CreateEncryptor(Key, Key);
			Decryptor = RM.CreateDecryptor(Key, Key);
		}

		~clsAES()
		{
			Encryptor.Dispose();
			Decryptor.Dispose();
			RM.Clear();
			RM = null;
		}

		public byte[] Encrypt(byte[] inBuff)
		{
			return Encryptor.TransformFinalBlock(inBuff, 0, inBuff.Length);
		}

		public byte[] Decrypt(byte[] inBuff)
		{
			try
			{
				// Returns null instead of throwing when the transform fails.
				return Decryptor.TransformFinalBlock(inBuff, 0, inBuff.Length);
			}
			catch (Exception)
			{
				return (null);
			}
		}

	}
}
