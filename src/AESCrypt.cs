namespace acpcryptk
{
	using System;
	using System.IO;
	using System.Runtime.InteropServices;
	using System.Security.Cryptography;

	/// <summary>
	/// AESCrypt class
	/// </summary>
	public class AESCrypt
	{
		/// <summary>
		/// Crypt processing retry.
		/// </summary>
		public const int SMTPC_CRYPT_RETRY = 250;

		/// <summary>
		/// Crypt process completed successfully.
		/// </summary>
		public const int SMTPC_CRYPT_OK = 0;

		/// <summary>
		/// Crypt process completed abnormally.
		/// </summary>
		public const int SMTPC_CRYPT_NG = 1;

		/// <summary>
		/// Encode the data using the AES CBC 256 method.
		/// </summary>
		/// <param name="pucKey">
		/// Encryption key. 
		/// (32byte)
		/// </param>
		/// <param name="pucIv">
		/// Encryption initialization vector.
		/// (16byte)
		/// </param>
		/// <param name="pucPlain">
		/// Encryption target data.
		/// </param>
		/// <param name="lPlain">
		/// Encryption target data length.
		/// </param>
		/// <param name="pucDest">
		/// Encoded data.
		/// (The memory area is prepared by the reference source.)
		/// </param>
		/// <param name="lpDest">
		/// Encoded data length.
		/// It is set when the encryption process completes successfully.
		/// </param>
		/// <returns>
		/// SMTPC_CRYPT_OK on success, otherwise SMTPC_CRYPT_NG.
		/// </returns>
		/// <seealso cref="EncryptAESCBC_PKCS7"/>
		public static unsafe int EncryptAES256CBC_PKCS7(
			byte* pucKey,
			byte* pucIv,
			byte* pucPlain,
			int lPlain,
			byte* pucDest,
			int* lpDest
		)
		{
			return EncryptAESCBC_PKCS7(
				256,
				pucKey,
				pucIv,
				pucPlain,
				lPlain,
				pucDest,
				lpDest
			);
		}

		/// <summary>
		/// Decodes data using the AES CBC 256 method.
		/// </summary>
		/// <param name="pucKey">
		/// Encryption key. 
		/// (32byte)
		/// </param>
		/// <param name="pucIv">
		/// Encryption initialization vector.
		/// (16byte)
		/// </param>
		/// <param name="pucPlain">
		/// Decoding target data.
		/// </param>
		/// <param name="lPlain">
		/// Decoding target data length.
		/// </param>
		/// <param name="pucDest">
		/// Decoded data.
		/// (The memory area is prepared by the reference source.)
		/// </param>
		/// <param name="lpDest">
		/// Decoded data length.
		/// </param>
		/// <returns>
		/// SMTPC_CRYPT_OK on success, otherwise SMTPC_CRYPT_NG.
		/// </returns>
		/// <seealso cref="DecryptAESCBC_PKCS7"/>
		public static unsafe int DecryptAES256CBC_PKCS7(
			byte* pucKey,
			byte* pucIv,
			byte* pucPlain,
			int lPlain,
			byte* pucDest,
			int* lpDest
		)
		{
			return DecryptAESCBC_PKCS7(
				256,
				pucKey,
				pucIv,
				pucPlain,
				lPlain,
				pucDest,
				lpDest
			);
		}

		/// <summary>
		/// Calculates the digest of data by the SHA256 method.
		/// </summary>
		/// <param name="pucPlain">
		/// Hash target data.
		/// </param>
		/// <param name="lPlain">
		/// Hash target data length.
		/// </param>
		/// <param name="pucDest">
		/// Hash value.
		/// (The memory area is prepared by the reference source.)
		/// </param>
		/// <param name="lpDest">
		/// Hash value length.
		/// It is set when the hash process completes successfully.
		/// </param>
		/// <returns>
		/// SMTPC_CRYPT_OK on success, otherwise SMTPC_CRYPT_NG.
		/// </returns>
		public static unsafe int GetSHA256Hash(
			byte* pucPlain,
			int lPlain,
			byte* pucDest,
			int* lpDest
		)
		{
			int lRet = SMTPC_CRYPT_NG;

			// Every exception is turned into the status code, so no managed exception crosses the
			// native boundary.
			try
			{
				using (SHA256 objSHA = SHA256.Create())
				{
					byte[] plain = new byte[lPlain];

					// Only lPlain bytes are read; when lPlain is 0 the result is the digest of
					// empty input.
					Marshal.Copy(
						(IntPtr)pucPlain,
						plain,
						0,
						lPlain
					);

					byte[ ] dest = objSHA.ComputeHash(
						plain,
						0,
						lPlain
					);

					*lpDest = dest.Length;

					// A SHA-256 digest is always 32 bytes, so pucDest must hold at least 32 bytes.
					Marshal.Copy(
						dest,
						0,
						(IntPtr)pucDest,
						*lpDest
					);

					lRet = SMTPC_CRYPT_OK;
				}
			}
			catch
			{
				return SMTPC_CRYPT_NG;
			}

			return lRet;
		}

		/// <summary>
		/// Get a random binary.
		/// </summary>
		/// <param name="size">
		/// Number of retrieved bytes.
		/// </param>
		/// <param name="pucDest">
		/// Get binary data.
		/// (The required size must be obtained by the caller)
		/// </param>
		/// <returns>
		/// SMTPC_CRYPT_OK on success, otherwise SMTPC_CRYPT_NG.
		/// </returns>
		public static unsafe int GetRandomBytes( 
			int     size,
			byte*   pucDest
		)
		{
			int lRet = SMTPC_CRYPT_NG;

			try
			{
				byte[]  b = new byte[size];

				RNGCryptoServiceProvider rcsp = new RNGCryptoServiceProvider();
				// GetBytes fills the whole array from a cryptographically secure generator; a size
				// of 0 copies nothing and still returns SMTPC_CRYPT_OK.
				rcsp.GetBytes(b);
				rcsp.Dispose();

				Marshal.Copy(
					b,
					0,
					(IntPtr)pucDest,
					size
				);

				lRet = SMTPC_CRYPT_OK;
			}
			catch
			{
				return SMTPC_CRYPT_NG;
			}

			return lRet;
		}

		private static unsafe int EncryptAESCBC_PKCS7(
			int lKeySize,
			byte* pucKey,
			byte* pucIv,
			byte* pucPlain,
			int lPlain,
			byte* pucDest,
			int* lpDest
		)
		{
			int	lRet = SMTPC_CRYPT_NG;

			try
			{
				AesCryptoServiceProvider	Aes =
					new AesCryptoServiceProvider();

				Aes.BlockSize = 128;
				// Rijndael allows other block sizes, but AES fixes the block at 128 bits, so every
				// IV and every ciphertext block is 16 bytes (128 / 8).
				int nBlockByte = Aes.BlockSize / 8;
				Aes.KeySize = lKeySize;
				Aes.Mode = CipherMode.CBC;
				Aes.Padding = PaddingMode.PKCS7;
				// The key buffer is sized from KeySize, so a 256-bit call reads exactly 32 bytes
				// from pucKey; the caller must supply at least that many.
				byte[] bKey = new byte[Aes.KeySize / 8];
				byte[] bIv = new byte[nBlockByte];

				//--------------------
				// Get plain .
				//--------------------
				byte[]  bsrc = new byte[lPlain];
				// Marshal.Copy reads lPlain bytes from native memory with no bounds check; a
				// negative lPlain fails earlier at the array allocation and ends up as
				// SMTPC_CRYPT_NG through the outer catch.
				Marshal.Copy(
					(IntPtr)pucPlain,
					bsrc,
					0,
					lPlain
				);

				//--------------------
				// Set key information 
				//--------------------
				Marshal.Copy(
					(IntPtr)pucKey,
					bKey,
					0,
					Aes.KeySize / 8
				);

				Marshal.Copy(
					(IntPtr)pucIv,
					bIv,
					0,
					nBlockByte
				);

				// The IV and the key are set only after both buffers are filled from native
				// memory, so a failed copy never leaves a partly configured provider in use.
				Aes.IV = bIv;
				Aes.Key = bKey;

				//--------------------
				//Encryption
				//--------------------

				ICryptoTransform	En = Aes.CreateEncryptor();
				MemoryStream	ms = new MemoryStream();
				CryptoStream	cs = new CryptoStream(ms, En, CryptoStreamMode.Write);

				try
				{
					cs.Write(bsrc, 0, lPlain);
					// FlushFinalBlock writes the PKCS7 padding block; without it the final partial
					// block never reaches the memory stream. With PKCS7 the output is always a
					// whole number of blocks and at least one block: 0 bytes give 16, 16 give 32,
					// and 20 give 32.
					cs.FlushFinalBlock();

				}
				catch (CryptographicException)
				{
					return SMTPC_CRYPT_NG;
				}

				//--------------------
				// Get encrypted data.
				//--------------------
				byte[]	b = new byte[ms.Length];
				
				*lpDest = b.Length;

				// After writing, the stream position is at the end, so it must go back to the
				// start before reading the ciphertext.
				ms.Seek(
					0, 
					SeekOrigin.Begin
				);

				ms.Read(
					b,
					0,
					*lpDest
				);

				// The whole result is written to pucDest, so the destination must hold at least
				// lPlain rounded up to the next multiple of 16, plus one more block when lPlain is
				// already a multiple of 16.
				Marshal.Copy( 
					b,
					0, 
					(IntPtr)pucDest, 
					*lpDest 
				);

				// Disposing a MemoryStream that is already closed does nothing, so calling Close
				// on it again after the CryptoStream is closed raises no error.
				ms.Close();

				cs.Clear();
				cs.Close();
				En.Dispose();
				Aes.Dispose();
				ms.Close();

				lRet = SMTPC_CRYPT_OK;
			}
			catch
			{
				return SMTPC_CRYPT_NG;
			}

			return lRet;
		}

		private static unsafe int DecryptAESCBC_PKCS7(
			int lKeySize,
			byte* pucKey,
			byte* pucIv,
			byte* pucPlain,
			int lPlain,
			byte* pucDest,
			int* lpDest
		)
		{
			int	lRet = SMTPC_CRYPT_NG;

			try
			{
				AesCryptoServiceProvider	Aes =
					new AesCryptoServiceProvider();

				Aes.BlockSize = 128;
				int nBlockByte = Aes.BlockSize / 8;
				Aes.KeySize = lKeySize;
				Aes.Mode = CipherMode.CBC;
				Aes.Padding = PaddingMode.PKCS7;
				byte[] bKey = new byte[Aes.KeySize / 8];
				byte[] bIv = new byte[nBlockByte];

				//--------------------
				// Get encrypted source .
				//--------------------
				byte[]  bsrc = new byte[lPlain];
				Marshal.Copy(
					(IntPtr)pucPlain,
					bsrc,
					0,
					lPlain
				);

				//--------------------
				// Set key information 
				//--------------------
				Marshal.Copy(
					(IntPtr)pucKey,
					bKey,
					0,
					Aes.KeySize / 8
				);

				Marshal.Copy(
					(IntPtr)pucIv,
					bIv,
					0,
					nBlockByte
				);

				Aes.IV = bIv;
				Aes.Key = bKey;

				//--------------------
				// Decrypting 
				//--------------------

				ICryptoTransform	Dec = Aes.CreateDecryptor();
				MemoryStream		ms = new MemoryStream();
				CryptoStream		cs = new CryptoStream(ms, Dec, CryptoStreamMode.Write);

				try
				{
					cs.Write(bsrc, 0, lPlain);
					// On decryption FlushFinalBlock checks and removes the PKCS7 padding; a wrong
					// key, a wrong IV or a length that is not a multiple of 16 usually raises
					// CryptographicException here.
					cs.FlushFinalBlock();

				}
				catch (CryptographicException)
				{
					cs.Clear();
					Dec.Dispose();
					Aes.Dispose();
					return SMTPC_CRYPT_NG;
				}

				//--------------------
				// Get plain data.
				//--------------------
				byte[]	b = new byte[ms.Length];
				
				*lpDest = b.Length;

				ms.Seek(
					0, 
					SeekOrigin.Begin
				);

				ms.Read(
					b,
					0,
					*lpDest
				);

				Marshal.Copy( 
					b,
					0, 
					(IntPtr)pucDest, 
					*lpDest 
				);

				ms.Close();
				Dec.Dispose();
				Aes.Dispose();
				ms.Close();

				try
				{
					cs.Clear();
					cs.Close();
				}
				catch (Exception)
				{
				}
				finally
				{
					cs.Clear();
					cs.Close();
				}

				lRet = SMTPC_CRYPT_OK;
			}
			catch
			{
				return SMTPC_CRYPT_NG;
			}

			return lRet;
		}
	}
}
