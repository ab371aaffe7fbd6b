using System;
using System.Security.Cryptography;
using System.IO;

namespace Zenlefen.Utilities
{
	/// <summary>
	/// Single key encryption and decryption.
	/// </summary>
	public class ZenlefenSingleKeyEncryption
	{
		public const int KEY_SIZE = 512;

		/// <summary>
		/// Maximum data length in bytes.
		/// </summary>
		public const int MAX_LEN = 1000000;

		private DESCryptoServiceProvider Crypto;

		/// <summary>
		/// Generate a random key.
		/// </summary>
		/// <returns></returns>
		public static byte[] GenerateKey()
		{
			// The provider creates a random 8-byte DES key on construction.
			DESCryptoServiceProvider Crypto = new DESCryptoServiceProvider();
			return Crypto.Key;
		}

		/// <summary>
		/// Operate over a key, default (0) initialization variable.
		/// </summary>
		/// <param name="keyInfo"></param>
		public ZenlefenSingleKeyEncryption(byte[] keyInfo)
		{
			Crypto = new DESCryptoServiceProvider();
			Crypto.Key = keyInfo;
			// The IV must be 8 bytes, the DES block size, and decryption must use the same IV.
			Crypto.IV = new byte[8];
			// PKCS7 fills out whole 8-byte blocks, so 13 bytes encrypt to 16 and 16 bytes encrypt
			// to 24.
			Crypto.Padding = PaddingMode.PKCS7;
		}

		/// <summary>
		/// Operate over a key, a custom initialization variable.
		/// </summary>
		/// <param name="keyInfo"></param>
		/// <param name="ivInfo"></param>
		public ZenlefenSingleKeyEncryption(byte[] keyInfo, byte[] ivInfo)
		{
			Crypto = new DESCryptoServiceProvider();
			Crypto.Key = keyInfo;
			Crypto.IV = ivInfo;
			Crypto.Padding = PaddingMode.PKCS7;
		}

		/// <summary>
		/// Encrypt data - no padding required.
		/// </summary>
		/// <param name="clearData"></param>
		/// <returns></returns>
		public byte[] Encrypt(byte[] clearData)
		{
			// This limit keeps the plaintext within the MAX_LEN buffer that Decrypt reads into.
			if (clearData.Length > MAX_LEN)
				throw new ArgumentException("Data is too long");
			MemoryStream MS = new MemoryStream();
			CryptoStream CS = new CryptoStream(MS, Crypto.CreateEncryptor(),
				CryptoStreamMode.Write);
			CS.Write(clearData, 0, clearData.Length);
			// Close writes the final padded block, so MS must be read only after this call.
			CS.Close();
			byte[] encryptedData = MS.ToArray();
			MS.Close();
			return encryptedData;
		}

		/// <summary>
		/// Decrypt data - no padding required.
		/// </summary>
		/// <param name="encryptedData"></param>
		/// <returns></returns>
		public byte[] Decrypt(byte[] encryptedData)
		{
			//	Init an encrypted stream positioned at the beginning
			MemoryStream MS = new MemoryStream(encryptedData);
			CryptoStream CS = new CryptoStream(MS, Crypto.CreateDecryptor(),
				CryptoStreamMode.Read);
			try
			{
				// This holds at most MAX_LEN bytes, the most that Encrypt accepts.
				byte[] buf = new byte[MAX_LEN];
				// A read may return fewer bytes than are left, so read until the stream ends.
				int numberDecrypted = 0, numberRead;
				while ((numberRead = CS.Read(buf, numberDecrypted, MAX_LEN - numberDecrypted)) > 0)
					numberDecrypted += numberRead;
				byte[] decryptedData = new byte[numberDecrypted];
				Array.Copy(buf, decryptedData, numberDecrypted);
				return decryptedData;
			}
			finally
			{
				CS.Close();
				MS.Close();
			}
		}
	}
}
