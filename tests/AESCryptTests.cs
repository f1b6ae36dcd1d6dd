/*
 * Checks AESCrypt's four calls against fixed answers. Encryption and decryption are checked with
 * the NIST CBC-AES256 vector, hashing with the SHA-256 digest of "abc", and a failed decrypt with
 * one flipped key bit. It also checks that two random draws differ and that each call rejects a
 * length of -1. Buffers are pinned with fixed, and lengths come back through pointers to locals.
 */
namespace acpcryptk.Tests
{
	using System;
	using System.Text;
	using Xunit;

	/// <summary>
	/// Tests of the four AESCrypt calls on fixed inputs.
	/// </summary>
	public class AESCryptTests
	{
		// CBC-AES256 vector of NIST SP 800-38A (F.2.5), with the PKCS7 padding block after it.
		static readonly byte[] Key = Convert.FromHexString(
			"603deb1015ca71be2b73aef0857d77811f352c073b6108d72d9810a30914dff4");
		static readonly byte[] Iv = Convert.FromHexString("000102030405060708090a0b0c0d0e0f");
		static readonly byte[] Plain = Convert.FromHexString(
			"6bc1bee22e409f96e93d7e117393172aae2d8a571e03ac9c9eb76fac45af8e51" +
			"30c81c46a35ce411e5fbc1191a0a52eff69f2445df4f9b17ad2b417be66c3710");
		static readonly byte[] Cipher = Convert.FromHexString(
			"f58c4c04d6e5f1ba779eabfb5f7bfbd69cfc4e967edb808d679f777bc6702c7d" +
			"39f23369a9d9bacfa530e26304231461b2eb05e2c39be9fcda6c19078c6a9d1b" +
			"3f461796d6b0d6b2e0c2a72b4d80e644");

		/// <summary>
		/// Decrypts the 80-byte Cipher under the given key and Iv. The length lands in local l
		/// first because an out parameter cannot have its address taken directly, and is then
		/// copied to length.
		/// </summary>
		static unsafe int Decrypt(byte[] key, byte[] dest, out int length)
		{
			fixed (byte* k = key, iv = Iv, src = Cipher, d = dest)
			{
				int l = 0;
				int ret = AESCrypt.DecryptAES256CBC_PKCS7(k, iv, src, Cipher.Length, d, &l);
				length = l;
				return ret;
			}
		}

		[Fact]
		public unsafe void EncryptGivesKnownAnswer()
		{
			// The 64 plain bytes are a whole number of blocks, so PKCS7 adds a full 16-byte block:
			// 64 + 16 = 80.
			byte[] dest = new byte[80];
			int l = 0;
			fixed (byte* k = Key, iv = Iv, src = Plain, d = dest)
			{
				Assert.Equal(AESCrypt.SMTPC_CRYPT_OK,
					AESCrypt.EncryptAES256CBC_PKCS7(k, iv, src, Plain.Length, d, &l));
			}
			Assert.Equal(80, l);
			Assert.Equal(Cipher, dest);
		}

		[Fact]
		public void DecryptGivesPlainBack()
		{
			byte[] dest = new byte[80];
			Assert.Equal(AESCrypt.SMTPC_CRYPT_OK, Decrypt(Key, dest, out int l));
			Assert.Equal(64, l);
			Assert.Equal(Plain, dest[..l]);
		}

		[Fact]
		public void DecryptUnderWrongKeyFails()
		{
			byte[] wrong = (byte[])Key.Clone();
			// Changing the lowest bit of the last key byte is enough for the test to expect the
			// call to report failure.
			wrong[31] ^= 1;
			Assert.Equal(AESCrypt.SMTPC_CRYPT_NG, Decrypt(wrong, new byte[80], out _));
		}

		[Fact]
		public unsafe void DigestOfAbc()
		{
			byte[] abc = Encoding.ASCII.GetBytes("abc");
			byte[] dest = new byte[32];
			int l = 0;
			fixed (byte* p = abc, d = dest)
			{
				Assert.Equal(AESCrypt.SMTPC_CRYPT_OK, AESCrypt.GetSHA256Hash(p, abc.Length, d, &l));
			}
			Assert.Equal(32, l);
			Assert.Equal(Convert.FromHexString(
				"ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad"), dest);
		}

		[Fact]
		public unsafe void RandomBytesDiffer()
		{
			byte[] a = new byte[32], b = new byte[32];
			fixed (byte* pa = a, pb = b)
			{
				Assert.Equal(AESCrypt.SMTPC_CRYPT_OK, AESCrypt.GetRandomBytes(32, pa));
				Assert.Equal(AESCrypt.SMTPC_CRYPT_OK, AESCrypt.GetRandomBytes(32, pb));
			}
			// Two independent 32-byte random draws match with chance 2^-256, so equal arrays mean
			// the draws are not independent.
			Assert.NotEqual(a, b);
		}

		[Fact]
		public unsafe void NegativeLengthFails()
		{
			byte[] buf = new byte[80];
			int l = 0;
			fixed (byte* k = Key, iv = Iv, p = buf)
			{
				Assert.Equal(AESCrypt.SMTPC_CRYPT_NG,
					AESCrypt.EncryptAES256CBC_PKCS7(k, iv, p, -1, p, &l));
				Assert.Equal(AESCrypt.SMTPC_CRYPT_NG, AESCrypt.GetSHA256Hash(p, -1, p, &l));
				Assert.Equal(AESCrypt.SMTPC_CRYPT_NG, AESCrypt.GetRandomBytes(-1, p));
			}
		}
	}
}
