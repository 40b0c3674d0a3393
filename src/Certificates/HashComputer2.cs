using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;

namespace Certificates
{
	/// <summary>
	/// Hash helpers that refuse MD-family algorithms in FIPS compliance mode and wrap crypto and IO
	/// failures in CngException.
	/// </summary>
	internal class HashComputer2
	{
		/// <summary>
		/// Any failure, including a FIPS refusal, yields an empty array rather than an exception.
		/// </summary>
		public static byte[] ComputeSha1(byte[] e)
		{
			byte[] result = new byte[0];
			try
			{
				result = HashComputer2.ComputeHashByName("sha1", e);
			}
			catch (Exception)
			{
			}
			return result;
		}

		public static byte[] ComputeHashByName(string e, byte[] a)
		{
			// Null or empty algorithm names yield null instead of throwing.
			bool noAlgorithm = e == null || e.Length <= 0;
			byte[] result;
			if (noAlgorithm)
			{
				result = null;
			}
			else
			{
				// Upper-casing first makes the "MD" prefix check case-insensitive, so "md5" is
				// refused too.
				e = e.ToUpper(CultureInfo.InvariantCulture);
				bool refusedInFips = ConfigurableProvider.UseFipsCompliance && e.StartsWith("MD", StringComparison.Ordinal);
				if (refusedInFips)
				{
					throw new CryptographicException("Hash algorithm \"" + e + "\" is not supported in FIPS compliance mode.");
				}
				result = CryptoCompat.ComputeHash(e, a);
			}
			return result;
		}

		public static byte[] ComputeHashFromSource(string e, Asn1Io.ByteSource a)
		{
			bool noAlgorithm = e == null || e.Length <= 0;
			byte[] result;
			if (noAlgorithm)
			{
				result = null;
			}
			else
			{
				e = e.ToUpper(CultureInfo.InvariantCulture);
				bool refusedInFips = ConfigurableProvider.UseFipsCompliance && e.StartsWith("MD", StringComparison.Ordinal);
				if (refusedInFips)
				{
					throw new CryptographicException("Hash algorithm \"" + e + "\" is not supported in FIPS compliance mode.");
				}
				try
				{
					result = CryptoCompat.CreateHashAlgorithm(e).ComputeHash(Asn1Io.ByteSource.ToStream(a));
				}
				catch (IOException e2)
				{
					throw new CngException(e2);
				}
			}
			return result;
		}

		public HashComputer2(string e)
		{
			this.Algorithm = CryptoCompat.CreateHashAlgorithm(e);
			this.Reset();
		}

		public void Reset()
		{
			try
			{
				this.Algorithm.Initialize();
			}
			catch (CryptographicException e)
			{
				throw new CngException(e);
			}
		}

		public void Update(byte[] e)
		{
			try
			{
				// Output goes back into the input array, so the caller's buffer must tolerate
				// being used as the output target.
				this.Algorithm.TransformBlock(e, 0, e.Length, e, 0);
			}
			catch (CryptographicException e2)
			{
				throw new CngException(e2);
			}
		}

		public void UpdateRange(byte[] e, int a, int b)
		{
			try
			{
				this.Algorithm.TransformBlock(e, a, b, e, 0);
			}
			catch (CryptographicException e2)
			{
				throw new CngException(e2);
			}
		}

		public byte[] Finish()
		{
			byte[] result;
			try
			{
				// An empty final block finalises everything already fed through Update, so Hash
				// covers all prior input.
				byte[] e = new byte[0];
				this.Algorithm.TransformFinalBlock(e, 0, 0);
				result = this.Algorithm.Hash;
			}
			catch (CryptographicException e2)
			{
				throw new CngException(e2);
			}
			return result;
		}

		internal HashAlgorithm Algorithm;
	}
}
