/*
 * Holds one parsed key bag: its encrypted or plain form, local key id and friendly name.
 */
namespace Certificates
{
    using System;

    internal class KeyBagEntry
    {
        internal ShroudedKeyBag EncryptedKeyInfo = null;

        internal KeyBag PlainKey = null;

        internal String LocalKeyId = "";

        internal String FriendlyName = "";
    }
}
