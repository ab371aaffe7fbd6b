using System.Security.Cryptography;

namespace Zenlefen.Utilities
{	/// <summary>
	/// Signatures, encryption and decryption.
	/// </summary>
	public class ZenlefenPublicKeyEncryption
	{
		//	SHA is the signature hash
		
		///<summary>
		/// Key size is public-private key pair.
		///</summary>
		public const int KEY_SIZE = 2048;

		private RSACryptoServiceProvider Crypto;

		/// <summary>
		/// Generate a PRIVATE PUBLIC key pair and a PUBLIC only key.
		/// </summary>
		/// <param name="publicAndPrivateKeys"></param>
		/// <param name="publicKey"></param>
		public static void GenerateKeyPairs(out byte[] publicAndPrivateKeys, out byte[] publicKey)
		{
			// UseMachineKeyStore is static, so this affects every RSACryptoServiceProvider created
			// afterwards in the process.
			RSACryptoServiceProvider.UseMachineKeyStore = true;
			RSACryptoServiceProvider Key = new RSACryptoServiceProvider(KEY_SIZE);
			// Passing true includes the private key. Only instances that sign or decrypt need this
			// blob.
			publicAndPrivateKeys = Key.ExportCspBlob(true);
			publicKey = Key.ExportCspBlob(false);
			Key.Clear();
		}

		/// <summary>
		/// Initialize from key - either public only or public-private key pair.
		/// </summary>
		/// <param name="keyInfo"></param>
		public ZenlefenPublicKeyEncryption(byte[] keyInfo)
		{
			RSACryptoServiceProvider.UseMachineKeyStore = true;
			// The key and its size come from the imported blob, not from this constructor.
			Crypto = new RSACryptoServiceProvider();
			Crypto.ImportCspBlob((byte[])keyInfo);
		}

		/// <summary>
		/// Release the cript info.
		/// </summary>
		public void Destroy()
		{
			try {
				if (Crypto != null) {
					Crypto.Clear();
					// Crypto is set to null so that a second call, such as the one from the
					// finalizer, does nothing.
					Crypto = null;
				}
			}
			catch {}
		}

		/// <summary>
		/// Destructor.
		/// </summary>
		~ZenlefenPublicKeyEncryption()
		{
			Destroy();
		}

		/// <summary>
		/// Signs the data.  Requires the public-private key pair.
		/// </summary>
		/// <param name="data"></param>
		/// <returns></returns>
		public byte[] Sign(byte[] data)
		{
			//	data is the data to sign
			//	Key is either:
			//	1) the public-private key pair, or
			//	2) the public key only
			//	A signature requires key 1
			return Crypto.SignData(data, new SHA1CryptoServiceProvider());
		}

		/// <summary>
		/// Verify the data.  Requires only the public key.
		/// </summary>
		/// <param name="data"></param>
		/// <param name="signature"></param>
		/// <returns></returns>
		public bool Verify(byte[] data, byte[] signature)
		{
			//	data is the data to verify
			//	Key is either:
			//	1) the public-private key pair, or
			//	2) the public key only
			//	A verification uses just the public key (key 2)
			return Crypto.VerifyData(data, new SHA1CryptoServiceProvider(), signature);
		}

		/// <summary>
		/// Encrypt the data. Requires only the public key.
		/// </summary>
		/// <param name="data"></param>
		/// <returns></returns>
		public byte[] Encrypt(byte[] data)
		{
			// Passing false selects PKCS#1 v1.5 padding, and Decrypt must make the same choice.
			// With a 2048-bit key from GenerateKeyPairs (256 bytes), data may be at most 256 - 11
			// = 245 bytes.
			return Crypto.Encrypt(data, false);
		}

		/// <summary>
		/// Decrypt the data.  Requires the public-private key pair.
		/// </summary>
		/// <param name="data"></param>
		/// <returns></returns>
		public byte[] Decrypt(byte[] data)
		{
			return Crypto.Decrypt(data, false);
		}
	}
}
