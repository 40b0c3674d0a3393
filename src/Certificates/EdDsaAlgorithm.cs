/*
 * Wraps an EdDSA algorithm code, accepting only 3, 4, 5 and 6 and throwing CngException 280
 * otherwise, so each instance holds one of those values.
 */
#nullable disable
#pragma warning disable CS1591


namespace Certificates
{
	internal class EdDsaAlgorithm
	{
		public EdDsaAlgorithm(int algorithm)
		{
			if (algorithm != 3 && algorithm != 4
				&& algorithm != 5 && algorithm != 6)
			{
				throw new CngException(280, "Invalid EdDSA algorithm.");
			}
			this._algorithm = algorithm;
		}

		public int GetAlgorithm()
		{
			return _algorithm;
		}

		private int _algorithm;
	}
}
