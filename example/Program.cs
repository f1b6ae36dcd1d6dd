/*
 * Round-trips the UTF-8 bytes of the one argument through AESCrypt: a random 32-byte key and
 * 16-byte IV, encryption, decryption with the same pair, then a SHA-256 digest of the plaintext.
 * Each call's status is printed, then each output, cut to the length its call wrote back.
 */
namespace acpcryptk.Example
{
	using System;
	using System.Text;

	/// <summary>
	/// Plays the caller: encrypts, decrypts and hashes the text given as the argument.
	/// </summary>
	public static class Program
	{
		public static unsafe int Main(string[] args)
		{
			if (args.Length != 1)
			{
				Console.WriteLine("usage: example <text>");
				return 1;
			}

			byte[] plain = Encoding.UTF8.GetBytes(args[0]);
			int lPlain = plain.Length;
			// fixed gives a null pointer for an empty array, so every buffer holds at least one byte.
			Array.Resize(ref plain, lPlain + 1);
			byte[] key = new byte[32];
			byte[] iv = new byte[16];
			// PKCS7 always adds 1 to 16 bytes, up to the next whole block: 5 bytes need 0*16+16 =
			// 16, and 16 bytes need 1*16+16 = 32.
			byte[] cipher = new byte[lPlain / 16 * 16 + 16];
			byte[] decrypted = new byte[cipher.Length];
			byte[] digest = new byte[32];
			int lCipher = 0, lDecrypted = 0, lDigest = 0;

			fixed (byte* k = key, v = iv, p = plain, c = cipher, d = decrypted, h = digest)
			{
				Console.WriteLine("key status:     " + AESCrypt.GetRandomBytes(key.Length, k));
				Console.WriteLine("iv status:      " + AESCrypt.GetRandomBytes(iv.Length, v));
				Console.WriteLine("encrypt status: " + AESCrypt.EncryptAES256CBC_PKCS7(k, v, p, lPlain, c, &lCipher));
				// Only lCipher bytes are decrypted, the length the encrypt call wrote back, not
				// the whole buffer.
				Console.WriteLine("decrypt status: " + AESCrypt.DecryptAES256CBC_PKCS7(k, v, c, lCipher, d, &lDecrypted));
				Console.WriteLine("digest status:  " + AESCrypt.GetSHA256Hash(p, lPlain, h, &lDigest));
			}

			Console.WriteLine("key:            " + Convert.ToHexString(key).ToLowerInvariant());
			Console.WriteLine("iv:             " + Convert.ToHexString(iv).ToLowerInvariant());
			Console.WriteLine("ciphertext:     " + Convert.ToHexString(cipher, 0, lCipher).ToLowerInvariant());
			Console.WriteLine("decrypted:      " + Encoding.UTF8.GetString(decrypted, 0, lDecrypted));
			Console.WriteLine("sha256:         " + Convert.ToHexString(digest, 0, lDigest).ToLowerInvariant());
			return 0;
		}
	}
}
