using System;

using System.Collections;

using System.Security.Cryptography;



namespace Certificates
{
	
	/// <summary> Contains host key data and identifying information 
	///
	/// </summary>
	internal class KeyMaterial
	{
		/// <summary>Returns the key type: 1 if RSA, 2 if DSA, 3 if EC, 4 if EdDSA. </summary>
		public int KeyType;
		/// <summary>Contains the RSAParameters of the key, if appropriate. </summary>
		public RSAParameters RsaData;
		/// <summary>Contains the DSAParameters of the key, if appropriate. </summary>
		public DSAParameters DsaData;
		/// <summary>Contains the ECDSA parameters of the key, if appropriate. </summary>
		public EcPointUtil EcdsaData = new EcPointUtil();
		/// <summary>Contains the EdDSA parameters of the key, if appropriate. </summary>
		public EcPointUtil EddsaData = new EcPointUtil();
		/// <summary>Contains additional named values stored with the key, such as its name and public key body. </summary>
		public Hashtable Properties = new Hashtable();
		
		/// <summary>Initializes a new instance of the KeyMaterial class in its default state. </summary>
		public KeyMaterial()
		{
			// Initializes to default.
			Reset();
		}
		
		
		/// <summary>
		/// Returns true only when the stored key type has its private values present. A KeyType
		/// outside 1 to 4 always gives false.
		/// </summary>
		public bool HasKeyData()
		{
			switch (KeyType)
			{
				case 1:
					// An RSA private key counts as present with the modulus plus either D or the
					// full CRT set P, Q, DP and DQ. InverseQ is not required, since export can
					// derive it.
					return RsaData.Modulus != null && RsaData.Modulus.Length != 0 && ((RsaData.D != null && RsaData.D.Length != 0) || ((((RsaData.P != null && RsaData.P.Length != 0) && RsaData.Q != null) && RsaData.Q.Length != 0) && RsaData.DP != null && RsaData.DP.Length != 0 && RsaData.DQ != null && RsaData.DQ.Length != 0));
				
				case 2:
					// A DSA private key needs all of P, Q, G and X to be non-empty. Y is not
					// checked, since export derives it from X when missing.
					return DsaData.P != null && DsaData.P.Length != 0 && DsaData.Q != null && DsaData.Q.Length != 0 && DsaData.G != null && DsaData.G.Length != 0 && DsaData.X != null && DsaData.X.Length != 0;
				
				case 3:
					// Only the private scalar D is checked. The public point X and Y may still be
					// absent.
					return EcdsaData.D != null && EcdsaData.D.Length != 0;
				
				case 4:
					return EddsaData.PrivateKey != null && EddsaData.PrivateKey.Length != 0;
			}
			return false;
		}
		
		
		
		/// <summary> Returns true if the KeyMaterial contains RSA key data. </summary>
		public bool IsRsa()
		{
			return (KeyType == 1);
		}


		/// <summary> Returns true if the KeyMaterial contains DSA key data. </summary>
		public bool IsDsa()
		{
			return (KeyType == 2);
		}


		/// <summary> Returns true if the KeyMaterial contains EC key data. </summary>
		public bool IsEcdsa()
		{
			return (KeyType == 3);
		}


		/// <summary> Returns true if the KeyMaterial contains EdDSA key data. </summary>
		public bool IsEddsa()
		{
			return (KeyType == 4);
		}
		
		
		
		/// <summary> Returns the KeyMaterial as a RSAParameters structure. Contains only the public key data. </summary>
		/// <exception cref="CngException">Thrown if the KeyMaterial does not store a RSA key. </exception>
		public RSAParameters ExportRsaPublicParameters()
		{
			// Only the exponent and modulus are copied, so private values never leak through this
			// export. The arrays are shared with this instance, not cloned.
			if (KeyType == 1)
			{
				
				RSAParameters result = new RSAParameters();
				result.Exponent = RsaData.Exponent;
				result.Modulus = RsaData.Modulus;
				return result;
			}
			else
			{
				string message = "Cannot export RSA parameters from a non-RSA key store.";
				throw new CngException(288, message);
			}
		}
		
		
		/// <summary> Returns the KeyMaterial as a RSAParameters structure. Contains the full public and private key data; missing CRT values are calculated from the private key data. </summary>
		/// <exception cref="CngException">Thrown if the KeyMaterial does not store a RSA private key. </exception>
		public RSAParameters ExportRsaPrivateParameters()
		{
			if (KeyType == 1)
			{
				if (HasKeyData())
				{
					
					RSAParameters result = new RSAParameters();
					result.Exponent = RsaData.Exponent;
					result.Modulus = RsaData.Modulus;
					result.P = RsaData.P;
					result.Q = RsaData.Q;
					result.DP = RsaData.DP;
					result.DQ = RsaData.DQ;
					result.InverseQ = RsaData.InverseQ;
					result.D = RsaData.D;
					// Fills in missing DP, DQ and InverseQ before returning, which needs D,
					// Exponent, P and Q.
					return ValidateRsaParameters(result);
				}
				else
				{
					string message = "Cannot export RSA private parameters.";
					throw new CngException(288, message);
				}
			}
			else
			{
				string message = "Cannot export RSA parameters from a non-RSA key store.";
				throw new CngException(288, message);
			}
		}
		
		/// <summary> Returns the KeyMaterial as a DSAParameters structure. Contains only the public key data; the public value is calculated from the private value if missing. </summary>
		/// <exception cref="CngException">Thrown if the KeyMaterial does not store a DSA key. </exception>
		public DSAParameters ExportDsaPublicParameters()
		{
			if (KeyType == 2)
			{
				
				DSAParameters result = new DSAParameters();
				result.P = DsaData.P;
				result.Q = DsaData.Q;
				result.G = DsaData.G;
				
				// A missing Y is derived from X and stored back into DsaData, so this public
				// export can change the instance.
				if (DsaData.Y == null)
				{
					if (DsaData.X != null)
					{
						// ValidateDsaParameters reads P and Q from DsaData itself, so DsaData must
						// hold the full domain parameters before this call.
						DsaData = ValidateDsaParameters(DsaData);
					}
					else
					{
						string message = "DSA key data contained no public or private values.";
						throw new CngException(280, message);
					}
				}
				
				result.Y = DsaData.Y;
				return result;
			}
			else
			{
				string message = "Cannot export DSA parameters from a non-DSA key store.";
				throw new CngException(288, message);
			}
		}
		
		
		/// <summary> Returns the KeyMaterial as a DSAParameters structure. Contains the full public and private key data. </summary>
		/// <exception cref="CngException">Thrown if the KeyMaterial does not store a DSA private key. </exception>
		public DSAParameters ExportDsaPrivateParameters()
		{
			if (KeyType == 2)
			{
				if (HasKeyData())
				{
					
					DSAParameters result = new DSAParameters();
					// DsaData is replaced with the validated copy, so Y computed here stays on the
					// instance for later exports.
					DsaData = ValidateDsaParameters(DsaData);
					result.P = DsaData.P;
					result.Q = DsaData.Q;
					result.G = DsaData.G;
					result.Y = DsaData.Y;
					result.X = DsaData.X;
					return result;
				}
				else
				{
					string message = "Cannot export DSA private parameters.";
					throw new CngException(288, message);
				}
			}
			else
			{
				string message = "Cannot export DSA parameters from a non-DSA key store.";
				throw new CngException(288, message);
			}
		}
		
		
		/// <summary> Returns the ECDSA parameters of the key. Contains only the public key data. </summary>
		/// <exception cref="CngException">Thrown if the KeyMaterial does not store a ECDSA key. </exception>
		public EcPointUtil ExportEcdsaPublicParameters()
		{
			if (KeyType == 3)
			{
				
				EcPointUtil result = new EcPointUtil();
				result.CurveId = EcdsaData.CurveId;
				result.CurveName = EcdsaData.CurveName;
				result.X = EcdsaData.X;
				result.Y = EcdsaData.Y;
				return result;
			}
			else
			{
				string message = "Cannot export ECDSA parameters from a non-ECDSA key store.";
				throw new CngException(288, message);
			}
		}
		
		
		/// <summary> Returns the ECDSA parameters of the key. Contains the public and private key data. </summary>
		/// <exception cref="CngException">Thrown if the KeyMaterial does not store a ECDSA private key. </exception>
		public EcPointUtil ExportEcdsaPrivateParameters()
		{
			if (KeyType == 3)
			{
				if (HasKeyData())
				{
					
					EcPointUtil result = new EcPointUtil();
					result.CurveId = EcdsaData.CurveId;
					result.CurveName = EcdsaData.CurveName;
					result.X = EcdsaData.X;
					result.Y = EcdsaData.Y;
					result.D = EcdsaData.D;
					return result;
				}
				else
				{
					string message = "Cannot export ECDSA private parameters.";
					throw new CngException(288, message);
				}
			}
			else
			{
				string message = "Cannot export ECDSA parameters from a non-ECDSA key store.";
				throw new CngException(288, message);
			}
		}
		
		
		/// <summary>
		/// Returns the EdDSA parameters of the key. Contains only the public key data. 
		/// </summary>
		/// <exception cref="CngException">Thrown if the KeyMaterial does not store a EdDSA public key. </exception>
		public EcPointUtil ExportEddsaPublicParameters()
		{
			if (KeyType == 4)
			{
				// EdDSA export checks for a public key first, unlike the ECDSA public export,
				// which copies X and Y unchecked.
				if (EddsaData.HasPublicKey())
				{

					EcPointUtil result = new EcPointUtil();
					result.CurveId = EddsaData.CurveId;
					result.CurveName = EddsaData.CurveName;
					result.PublicKey = EddsaData.PublicKey;

					return result;
				}
				else
				{
					string message = "Cannot export EdDSA public parameters.";
					throw new CngException(288, message);
				}
			}
			else
			{
				string message = "Cannot export EdDSA parameters from a non-EdDSA key store.";
				throw new CngException(288, message);
			}
		}
		
		
		/// <summary>
		/// Returns the EdDSA parameters of the key. Contains the public and private key data. 
		/// </summary>
		/// <exception cref="CngException">Thrown if the KeyMaterial does not store a EdDSA private key. </exception>
		public EcPointUtil ExportEddsaPrivateParameters()
		{
			if (KeyType == 4)
			{
				if (EddsaData.HasPrivateKey())
				{
					
					EcPointUtil result = new EcPointUtil();
					result.CurveId = EddsaData.CurveId;
					result.CurveName = EddsaData.CurveName;
					result.PublicKey = EddsaData.PublicKey;

					result.PrivateKey = EddsaData.PrivateKey;
					return result;
				}
				else
				{
					string message = "Cannot export EdDSA private parameters.";
					throw new CngException(288, message);
				}
			}
			else
			{
				string message = "Cannot export EdDSA parameters from a non-EdDSA key store.";
				throw new CngException(288, message);
			}
		}
		
		
		/// <summary> Returns the estimated block size to use to pad the key's encrypted format. </summary>
		public int KeySize()
		{
			if (IsRsa())
			{
				// Rounds the modulus length plus 4 down to a multiple of 8. For example a 256 byte
				// modulus gives (260 / 8) * 8 = 256, and a 257 byte modulus with a leading zero
				// gives 256 as well.
				return (((RsaData.Modulus.Length + 4) / 8) * 8);
			}
			else if (IsDsa())
			{
				// This uses the same rounding as RSA, applied to the length of the DSA prime P.
				return (((DsaData.P.Length + 4) / 8) * 8);
			}
			else if (IsEcdsa())
			{
				return EcdsaData.GetBlockSize();
			}
			else if (IsEddsa())
			{
				return EddsaData.GetBlockSize();
			}
			else
			{
				// Returns zero for an unset key type (0) or any unknown value.
				return 0;
			}
		}
		
		
		/// <summary> Returns the estimated strength of the key. </summary>
		public int MaxKeySize()
		{
			if (IsRsa())
			{
				// Gives the byte size of KeySize in bits. For example a 256 byte modulus gives 256
				// * 8 = 2048.
				return (((RsaData.Modulus.Length + 4) / 8) * 8) * 8;
			}
			else if (IsDsa())
			{
				return (((DsaData.P.Length + 4) / 8) * 8) * 8;
			}
			else if (IsEcdsa())
			{
				return EcdsaData.GetKeyStrength();
			}
			else if (IsEddsa())
			{
				return EddsaData.GetKeyStrength();
			}
			else
			{
				return 0;
			}
		}
		
		
		/// <summary> Returns a copy of the instance that holds only the public key data. </summary>
		/// <returns> A new KeyMaterial instance with the public key data of this instance. </returns>
		public KeyMaterial Copy()
		{
			
			// The new instance starts from Reset, so Properties such as the key name and public
			// key body are not carried over.
			KeyMaterial copy = new KeyMaterial();
			copy.KeyType = KeyType;
			
			if (IsRsa())
			{
				copy.RsaData = ExportRsaPublicParameters();
			}
			else if (IsDsa())
			{
				// For DSA this can throw, and can also write a derived Y into this instance, when
				// Y is missing.
				copy.DsaData = ExportDsaPublicParameters();
			}
			else if (IsEcdsa())
			{
				copy.EcdsaData = ExportEcdsaPublicParameters();
			}
			else if (IsEddsa())
			{
				// EdDSA throws here when no public key is stored, so Copy fails on a private-only
				// EdDSA key.
				copy.EddsaData = ExportEddsaPublicParameters();
			}
			
			return copy;
		}
		
		
		/// <summary> Determines if the current instance and another KeyMaterial hold the same key type and identical key values, private values included. </summary>
		/// <param name="other">The instance to compare this object to. </param>
		/// <returns> Returns true if the key data contained in both instances is identical, or false otherwise. </returns>
		public bool MatchesKey(KeyMaterial other)
		{
			// Every private field must match too. A public-only copy compares unequal to the
			// private key it came from.
			if (IsRsa() && other.IsRsa())
			{
				bool result;
				result = BytesEqual(RsaData.Exponent, other.RsaData.Exponent);
				result = result && BytesEqual(RsaData.Modulus, other.RsaData.Modulus);
				result = result && BytesEqual(RsaData.P, other.RsaData.P);
				result = result && BytesEqual(RsaData.Q, other.RsaData.Q);
				result = result && BytesEqual(RsaData.DP, other.RsaData.DP);
				result = result && BytesEqual(RsaData.DQ, other.RsaData.DQ);
				result = result && BytesEqual(RsaData.InverseQ, other.RsaData.InverseQ);
				result = result && BytesEqual(RsaData.D, other.RsaData.D);
				
				return result;
			}
			else if (IsDsa() && other.IsDsa())
			{
				bool result;
				result = BytesEqual(this.DsaData.P, other.DsaData.P);
				result = result && BytesEqual(this.DsaData.Q, other.DsaData.Q);
				result = result && BytesEqual(this.DsaData.G, other.DsaData.G);
				result = result && BytesEqual(this.DsaData.Y, other.DsaData.Y);
				// J, Seed and Counter take part in the comparison, so keys imported with and
				// without these values do not match.
				result = result && BytesEqual(this.DsaData.J, other.DsaData.J);
				result = result && BytesEqual(this.DsaData.X, other.DsaData.X);
				result = result && BytesEqual(this.DsaData.Seed, other.DsaData.Seed);
				result = result && this.DsaData.Counter == other.DsaData.Counter;
				
				return result;
			}
			else if (IsEcdsa() && other.IsEcdsa())
			{
				bool result;
				result = this.EcdsaData.CurveId == other.EcdsaData.CurveId;
				result = result && BytesEqual(this.EcdsaData.X, other.EcdsaData.X);
				result = result && BytesEqual(this.EcdsaData.Y, other.EcdsaData.Y);
				result = result && BytesEqual(this.EcdsaData.D, other.EcdsaData.D);
				
				return result;
			}
			else if (IsEddsa() && other.IsEddsa())
			{
				bool result;
				result = EddsaData.CurveId == other.EddsaData.CurveId;
				result = result && BytesEqual(EddsaData.PublicKey, other.EddsaData.PublicKey);
				result = result && BytesEqual(EddsaData.PrivateKey, other.EddsaData.PrivateKey);
				
				return result;
			}
			else
			{
				// Mismatched types, or an instance without a type, always compare as not equal.
				return false;
			}
		}
		
		/// <summary> Initializes the object to its default state. </summary>
		public void Reset()
		{
			// Initialize all
			this.KeyType = 0;
			RsaData = new RSAParameters();
			DsaData = new DSAParameters();
			this.EcdsaData = new EcPointUtil();
			this.EddsaData = new EcPointUtil();
			
			// The Properties table is cleared in place, not replaced, so existing references to it
			// see the cleared state.
			Properties.Clear();
		}
		
		
		/// <summary> Used to validate RSA parameters and correct them if fields are missing. </summary>
		/// <param name="parameters">RSAParameters structure to check and fix. </param>
		/// <returns>Checked and valid RSAParameters structure. </returns>
		private RSAParameters ValidateRsaParameters(RSAParameters parameters)
		{
			// Generate the CRT parameters if required
			if (parameters.Modulus == null)
			{
				string message = "RSA key data contained no modulus.";
				throw new CngException(280, message);
			}
			else if (parameters.Exponent == null && parameters.D == null)
			{
				string message = "RSA key data contained no public or private values.";
				throw new CngException(280, message);
			}
			try
			{
				// CRT values are derived only when D, the exponent, P and Q are all present.
				// Otherwise the parameters are returned unchanged, with any CRT gaps left as they
				// were.
				if (parameters.D != null && parameters.Exponent != null && parameters.P != null && parameters.Q != null)
				{
					BigNumber d = new BigNumber(1, parameters.D);
					BigNumber p = new BigNumber(1, parameters.P);
					BigNumber q = new BigNumber(1, parameters.Q);

					if (parameters.DP == null)
						parameters.DP = d.Mod(p.Subtract(BigNumber.One)).ToByteArrayUnsigned();
					if (parameters.DQ == null)
						parameters.DQ = d.Mod(q.Subtract(BigNumber.One)).ToByteArrayUnsigned();
					if (parameters.InverseQ == null)
						parameters.InverseQ = q.ModInverse(p).ToByteArrayUnsigned();
				}
			}
			catch (Exception)
			{
				// Any arithmetic failure, such as Q having no inverse mod P, is reported as one
				// key data error.
				string message = "Could not validate RSA key data.";
				throw new CngException(280, message);
			}
			
			
			return parameters;
		}
		
		
		/// <summary>
		/// Derives the public value Y when it is missing, and checks that the domain parameters are
		/// present.
		/// </summary>
		private DSAParameters ValidateDsaParameters(DSAParameters parameters)
		{
			// Calculate Y if required
			if (DsaData.P == null || DsaData.Q == null || parameters.G == null)
			{
				string message = "DSA key data is missing one or more parameters.";
				throw new CngException(280, message);
			}
			else if (parameters.Y == null && parameters.X == null)
			{
				string message = "DSA key data contained no public or private values.";
				throw new CngException(280, message);
			}
			
			if (parameters.Y == null)
			{
				BigNumber g = new BigNumber(1, parameters.G);
				BigNumber p = new BigNumber(1, parameters.P);
				BigNumber x = new BigNumber(1, parameters.X);
				
				// Y = G^X mod P. For example G = 2, X = 3, P = 7 gives 8 mod 7 = 1.
				parameters.Y = g.ModPow(x, p).ToByteArrayUnsigned();
			}
			
			return parameters;
		}
		
		
		/// <summary>
		/// Returns an empty string when no name has been stored.
		/// </summary>
		public string GetKeyName()
		{
			if (!Properties.ContainsKey("__KEY_NAME__"))
				return "";
			// The stored value is cast to string, so SetKeyName is the only setter that keeps this
			// cast valid.
			return (string)PlatformUtil.SyncedGet(Properties, "__KEY_NAME__");
		}
		
		
		/// <summary>Stores a string with information about the name of this key. </summary>
		/// <param name="name"> The information to store. </param>
		public void SetKeyName(string name)
		{
			PlatformUtil.SyncedSet(Properties, "__KEY_NAME__", name);
		}
		
		
		/// <summary>Stores a byte array that represents the public key body. </summary>
		/// <param name="body"> The information to store. </param>
		public void SetPublicKeyBody(byte[] body)
		{
			PlatformUtil.SyncedSet(Properties, "__PUBLIC_KEY_PEM_BODY__", body);
		}
		
		
		/// <summary>Returns the byte array that represents the public key body. </summary>
		public byte[] GetPublicKeyBody()
		{
			if (!PlatformUtil.SyncedContains(Properties, "__PUBLIC_KEY_PEM_BODY__"))
				return ConfigurableProvider.EmptyBytes;
			return (byte[]) PlatformUtil.SyncedGet(Properties, "__PUBLIC_KEY_PEM_BODY__");
		}
		
		
		/// <summary>
		/// Two nulls count as equal, while null and an empty array do not.
		/// </summary>
		private bool BytesEqual(byte[] first, byte[] second)
		{
			if (first == null && second == null)
				return true;
			else if (first != null && second != null && ByteBuffer.ContentEquals(first, second))
				return true;
			else
				return false;
		}
	}
}
