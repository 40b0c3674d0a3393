namespace Sftp
{
	/// <summary>
	/// What a PKCS#11 session (Pkcs11Session) reports to the window or manager that hosts it.
	/// </summary>
	internal interface ISecurityKeyView
	{
		/// <summary>One slot of the library, during the session's slot listing; the token fields are empty without a token.</summary>
		void AddSlot(int slotId, string slotDescription, string manufacturer, bool hasToken, string tokenLabel, string model, string serialNumber);

		/// <summary>A token put in (eventType 0) or taken out (any other), from the session's slot watch thread.</summary>
		void RaiseSlotEvent(int slotId, int eventType);

		/// <summary>A PKCS#11 failure the slot watch thread cannot throw to a caller.</summary>
		void LogPkcs11Error(int errorCode, string errorMessage);
	}
}
