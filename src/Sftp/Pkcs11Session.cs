namespace Sftp
{
	using System;
	using System.Collections;
	using System.Runtime.InteropServices;
	using System.Text;
	using System.Threading;
	using Collections;
	using Pkcs11CertificateStore = Certificates.Pkcs11CertificateStore;

	/// <summary>
	/// A PKCS#11 (Cryptoki) library loaded by path, and one session on a token of it: the slots go
	/// to the view, the user logs in with the PIN, the token's keys are listed as security-key
	/// handles (store type 20 over the text Pkcs11CertificateStore writes), and the chosen key
	/// signs. Every call into the library holds the sync root.
	/// </summary>
	internal class Pkcs11Session : IDisposable
	{
		// Values of the PKCS#11 standard: return codes, flags, user type, object classes, attributes.
		private const int CKR_OK = 0;
		private const int CKR_USER_ALREADY_LOGGED_IN = 0x100;
		private const int CKR_CRYPTOKI_ALREADY_INITIALIZED = 0x191;
		private const int CKF_TOKEN_PRESENT = 1;
		private const int CKF_SERIAL_SESSION = 4;
		private const int CKU_USER = 1;
		private const ulong CKO_CERTIFICATE = 1;
		private const ulong CKO_PUBLIC_KEY = 2;
		private const ulong CKO_PRIVATE_KEY = 3;
		private const ulong CKA_CLASS = 0;
		private const ulong CKA_LABEL = 3;
		private const ulong CKA_VALUE = 0x11;
		private const ulong CKA_SUBJECT = 0x101;
		private const ulong CKA_ID = 0x102;
		private const ulong CKA_MODULUS = 0x120;
		private const ulong CKA_PUBLIC_EXPONENT = 0x122;
		private const ulong CKA_EC_PARAMS = 0x180;
		private const ulong CKA_EC_POINT = 0x181;

		// Indexes in CK_FUNCTION_LIST.
		private const int C_Initialize = 0, C_Finalize = 1, C_GetSlotList = 4, C_GetSlotInfo = 5, C_GetTokenInfo = 6;
		private const int C_OpenSession = 12, C_CloseSession = 13, C_Login = 18, C_Logout = 19, C_GetAttributeValue = 24;
		private const int C_FindObjectsInit = 26, C_FindObjects = 27, C_FindObjectsFinal = 28, C_SignInit = 42, C_Sign = 43;

		// CK_ULONG is a C unsigned long: 4 bytes on Windows, the pointer's size elsewhere. Windows
		// packs the structures to single bytes, so there the function pointers follow the 2-byte
		// version at once.
		private static readonly bool Windows = ConnectionDefaults.IsWindows();
		private static readonly int UlongSize = Windows ? 4 : IntPtr.Size;
		private static readonly int FunctionsOffset = Windows ? 2 : IntPtr.Size;
		private static readonly int AttributeSize = 2 * UlongSize + IntPtr.Size;

		// Every CK_ULONG argument passes as a native integer.
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int Call1(IntPtr a);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int Call2(IntPtr a, IntPtr b);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int Call3(IntPtr a, IntPtr b, IntPtr c);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int Call4(IntPtr a, IntPtr b, IntPtr c, IntPtr d);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int Call5(IntPtr a, IntPtr b, IntPtr c, IntPtr d, IntPtr e);

		[DllImport("libdl.so.2")] private static extern IntPtr dlopen(string file, int mode);
		[DllImport("libdl.so.2")] private static extern IntPtr dlsym(IntPtr handle, string name);
		[DllImport("libdl.so.2")] private static extern int dlclose(IntPtr handle);
		[DllImport("libdl.so.2")] private static extern IntPtr dlerror();

		private readonly ISecurityKeyView view;
		private readonly object syncRoot;
		private string libraryPath = "";
		private IntPtr library;
		private IntPtr functions;
		private bool initialized;
		private int slotId = -1;
		private IntPtr session;
		private bool loggedIn;
		private string pin = "";
		private readonly ObjectList keys = new ObjectList();
		private byte[] selectedKeyId;
		private int selectedKey = -1;
		private Thread watch;
		private readonly AutoResetEvent stopWatch = new AutoResetEvent(false);

		public Pkcs11Session(ISecurityKeyView view, object syncRoot)
		{
			this.view = view;
			this.syncRoot = syncRoot;
		}

		/// <summary>The library loaded last, or "".</summary>
		public string GetLibraryPath()
		{
			return libraryPath;
		}

		/// <summary>The slot chosen, -1 before one is.</summary>
		public int GetSlotId()
		{
			return slotId;
		}

		public bool IsLoggedIn()
		{
			return loggedIn;
		}

		/// <summary>False when the token is gone: its session went with it.</summary>
		public void SetLoggedIn(bool value)
		{
			loggedIn = value;
		}

		/// <summary>The keys of the last listing (CertificateHandle2, store type 20).</summary>
		public ObjectList GetKeys()
		{
			return keys;
		}

		/// <summary>The index in the listing of the key chosen by SelectKey, -1 when none.</summary>
		public int GetSelectedKeyIndex()
		{
			return selectedKey;
		}

		/// <summary>
		/// Loads the library (its C_GetFunctionList) and initializes it; the library loaded before
		/// is let go first, and "" leaves none.
		/// </summary>
		public void OpenLibrary(string path)
		{
			CloseLibrary();
			libraryPath = "";
			if (path.Length == 0)
			{
				return;
			}
			library = Windows ? Authentication.NativeMethods.LoadLibrary(path) : dlopen(path, 2);
			if (library == IntPtr.Zero)
			{
				throw new CryptoException("Cannot load the library: " + (Windows ? "error " + Marshal.GetLastWin32Error() : Marshal.PtrToStringAnsi(dlerror())));
			}
			IntPtr getFunctionList = Windows ? Authentication.NativeMethods.GetProcAddress(library, "C_GetFunctionList") : dlsym(library, "C_GetFunctionList");
			if (getFunctionList == IntPtr.Zero)
			{
				CloseLibrary();
				throw new CryptoException("The library is no PKCS#11 library: it has no C_GetFunctionList.");
			}
			IntPtr list = Marshal.AllocHGlobal(IntPtr.Size);
			try
			{
				Check(Marshal.GetDelegateForFunctionPointer<Call1>(getFunctionList)(list), "C_GetFunctionList");
				functions = Marshal.ReadIntPtr(list);
			}
			finally
			{
				Marshal.FreeHGlobal(list);
			}
			// A library another session of this process initialized stays initialized for it.
			int rv = Call(C_Initialize, IntPtr.Zero);
			if (rv != CKR_CRYPTOKI_ALREADY_INITIALIZED)
			{
				Check(rv, "C_Initialize");
				initialized = true;
			}
			libraryPath = path;
		}

		/// <summary>Reports every slot of the library to the view, with its token's fields when it has one.</summary>
		public void ListSlots()
		{
			foreach (IntPtr slot in GetSlots(false))
			{
				byte[] info = GetInfo(C_GetSlotInfo, slot);
				bool hasToken = (ReadUlong(info, 96) & CKF_TOKEN_PRESENT) != 0;
				byte[] token = hasToken ? GetInfo(C_GetTokenInfo, slot) : new byte[96];
				view.AddSlot((int)(long)slot, Text(info, 0, 64), Text(info, 64, 32), hasToken, Text(token, 0, 32), Text(token, 64, 16), Text(token, 80, 16));
			}
		}

		/// <summary>Chooses the slot the next login goes to; a session on another slot is closed.</summary>
		public void SelectSlot(int slot)
		{
			if (slot != slotId)
			{
				CloseSession();
			}
			slotId = slot;
		}

		/// <summary>Opens a session on the chosen slot, unless one is open, and logs the user in with the PIN.</summary>
		public void Login(string pin)
		{
			if (session == IntPtr.Zero)
			{
				IntPtr handle = Marshal.AllocHGlobal(UlongSize);
				try
				{
					Check(Call(C_OpenSession, (IntPtr)(uint)slotId, (IntPtr)CKF_SERIAL_SESSION, IntPtr.Zero, IntPtr.Zero, handle), "C_OpenSession");
					session = (IntPtr)(long)ReadUlong(handle, 0);
				}
				finally
				{
					Marshal.FreeHGlobal(handle);
				}
			}
			byte[] pinBytes = Encoding.UTF8.GetBytes(pin);
			IntPtr pinData = Marshal.AllocHGlobal(pinBytes.Length + 1);
			try
			{
				Marshal.Copy(pinBytes, 0, pinData, pinBytes.Length);
				// The login holds for every session of this process on the token.
				int rv = Call(C_Login, session, (IntPtr)CKU_USER, pinData, (IntPtr)pinBytes.Length);
				if (rv != CKR_USER_ALREADY_LOGGED_IN)
				{
					Check(rv, "C_Login");
				}
			}
			finally
			{
				Marshal.FreeHGlobal(pinData);
			}
			loggedIn = true;
			this.pin = pin;
		}

		public void Logout()
		{
			loggedIn = false;
			Check(Call(C_Logout, session), "C_Logout");
		}

		/// <summary>
		/// Lists the token's keys: one per certificate, then one per public key of an id no
		/// certificate has, each with the private key of its id (handle 0 when there is none).
		/// </summary>
		public void ListKeys()
		{
			keys.Clear();
			selectedKey = -1;
			IntPtr slot = (IntPtr)(uint)slotId;
			byte[] slotInfo = GetInfo(C_GetSlotInfo, slot);
			byte[] tokenInfo = GetInfo(C_GetTokenInfo, slot);
			ArrayList ids = new ArrayList();
			foreach (IntPtr certificate in FindObjects(CKO_CERTIFICATE, null))
			{
				byte[] id = GetAttribute(certificate, CKA_ID);
				ids.Add(ByteUtil.ToHex(id));
				string pem = KeyFileReader.ToPemText(GetAttribute(certificate, CKA_VALUE), "CERTIFICATE");
				AddKey(slotInfo, tokenInfo, id, pem, GetAttribute(certificate, CKA_LABEL), GetAttribute(certificate, CKA_SUBJECT), FindObject(CKO_PUBLIC_KEY, id));
			}
			foreach (IntPtr publicKey in FindObjects(CKO_PUBLIC_KEY, null))
			{
				byte[] id = GetAttribute(publicKey, CKA_ID);
				if (!ids.Contains(ByteUtil.ToHex(id)))
				{
					AddKey(slotInfo, tokenInfo, id, PublicKeyPem(publicKey), GetAttribute(publicKey, CKA_LABEL), new byte[0], publicKey);
				}
			}
		}

		/// <summary>
		/// Chooses the key a security-key handle names (store type 20): its library and slot, a login
		/// with its PIN (the store password), and its place in the listing; throws when the token does
		/// not hold it.
		/// </summary>
		public void SelectKey(CertificateHandle2 key)
		{
			Hashtable attributes = key.GetAttributes();
			string path = (string)attributes[Pkcs11CertificateStore.DllPathKey];
			if (functions == IntPtr.Zero || !path.Equals(libraryPath))
			{
				OpenLibrary(path);
			}
			SelectSlot((int)attributes[Pkcs11CertificateStore.SlotIdKey]);
			if (loggedIn)
			{
				Logout();
			}
			Login(key.GetStorePassword());
			selectedKeyId = (byte[])attributes[Pkcs11CertificateStore.KeyIdKey];
			ListKeys();
			if (selectedKey < 0)
			{
				throw new CryptoException("The security key does not hold the key " + ByteUtil.ToHex(selectedKeyId) + ".");
			}
		}

		/// <summary>Signs with the private key of the key chosen by SelectKey, by a PKCS#11 mechanism (CKM_*) without parameters.</summary>
		public byte[] Sign(int mechanism, byte[] data)
		{
			IntPtr privateKey = (IntPtr)(long)(ulong)((CertificateHandle2)keys[selectedKey]).GetAttributes()[Pkcs11CertificateStore.PrivateKeyHandleKey];
			// CK_MECHANISM has the layout of CK_ATTRIBUTE: type, parameter, parameter length.
			IntPtr mechanismData = Template(new ulong[] { (ulong)mechanism }, new byte[][] { null });
			IntPtr input = Marshal.AllocHGlobal(data.Length);
			IntPtr length = Marshal.AllocHGlobal(8);
			IntPtr signature = IntPtr.Zero;
			try
			{
				Check(Call(C_SignInit, session, mechanismData, privateKey), "C_SignInit");
				Marshal.Copy(data, 0, input, data.Length);
				// A first call without a buffer answers the signature's length.
				Marshal.WriteInt64(length, 0);
				Check(Call(C_Sign, session, input, (IntPtr)data.Length, IntPtr.Zero, length), "C_Sign");
				signature = Marshal.AllocHGlobal((int)ReadUlong(length, 0));
				Check(Call(C_Sign, session, input, (IntPtr)data.Length, signature, length), "C_Sign");
				byte[] result = new byte[(int)ReadUlong(length, 0)];
				Marshal.Copy(signature, result, 0, result.Length);
				return result;
			}
			finally
			{
				Marshal.FreeHGlobal(mechanismData);
				Marshal.FreeHGlobal(input);
				Marshal.FreeHGlobal(length);
				Marshal.FreeHGlobal(signature);
			}
		}

		/// <summary>
		/// Turns the slot watch on or off: while on, a thread compares the slots holding a token
		/// every half second and raises the view's slot event for each token put in or taken out.
		/// </summary>
		public void SetSlotWatch(bool value)
		{
			if (value && watch == null)
			{
				watch = new Thread(WatchSlots);
				watch.IsBackground = true;
				watch.Start();
			}
			else if (!value && watch != null)
			{
				stopWatch.Set();
				watch.Join();
				watch = null;
			}
		}

		/// <summary>The tokens present when the watch starts are reported as put in.</summary>
		private void WatchSlots()
		{
			ArrayList present = new ArrayList();
			do
			{
				try
				{
					ArrayList now = GetSlots(true);
					for (int i = 0; i < now.Count; i++)
					{
						if (!present.Contains(now[i]))
						{
							view.RaiseSlotEvent((int)(long)(IntPtr)now[i], 0);
						}
					}
					for (int i = 0; i < present.Count; i++)
					{
						if (!now.Contains(present[i]))
						{
							view.RaiseSlotEvent((int)(long)(IntPtr)present[i], 1);
						}
					}
					present = now;
				}
				catch (CryptoException e)
				{
					view.LogPkcs11Error(e.GetCode(), e.Message);
				}
			}
			while (!stopWatch.WaitOne(500));
		}

		/// <summary>
		/// Closes the session and lets the library go (finalized when this session initialized it);
		/// its path stays for GetLibraryPath.
		/// </summary>
		public void CloseLibrary()
		{
			lock (syncRoot)
			{
				CloseSession();
				if (initialized)
				{
					Call(C_Finalize, IntPtr.Zero);
					initialized = false;
				}
				if (library != IntPtr.Zero)
				{
					if (Windows)
					{
						Authentication.NativeMethods.FreeLibrary(library);
					}
					else
					{
						dlclose(library);
					}
				}
				library = IntPtr.Zero;
				functions = IntPtr.Zero;
				slotId = -1;
				keys.Clear();
				selectedKey = -1;
			}
		}

		/// <summary>
		/// Closes the session (which logs the user out); the library stays loaded until CloseLibrary, for a
		/// closing window that still validates its controls.
		/// </summary>
		public void Dispose()
		{
			CloseSession();
		}

		private void CloseSession()
		{
			if (session != IntPtr.Zero)
			{
				Call(C_CloseSession, session);
				session = IntPtr.Zero;
			}
			loggedIn = false;
		}

		/// <summary>
		/// One key of the token as a security-key handle: the slot and token fields, the public key
		/// or certificate as PEM, the id, the name and the handles, in Pkcs11CertificateStore's text.
		/// </summary>
		private void AddKey(byte[] slotInfo, byte[] tokenInfo, byte[] id, string publicKeyPem, byte[] label, byte[] subject, IntPtr publicKey)
		{
			Pkcs11CertificateStore store = new Pkcs11CertificateStore();
			store.Attributes[Pkcs11CertificateStore.DllPathKey] = libraryPath;
			store.Attributes[Pkcs11CertificateStore.SlotIdKey] = slotId;
			store.Attributes[Pkcs11CertificateStore.SlotDescriptionKey] = TextBytes(slotInfo, 0, 64);
			store.Attributes[Pkcs11CertificateStore.ManufacturerIdKey] = TextBytes(slotInfo, 64, 32);
			store.Attributes[Pkcs11CertificateStore.HardwareVersionKey] = ByteUtil.CopyRange(slotInfo, 96 + UlongSize, 2);
			store.Attributes[Pkcs11CertificateStore.FirmwareVersionKey] = ByteUtil.CopyRange(slotInfo, 98 + UlongSize, 2);
			store.Attributes[Pkcs11CertificateStore.TokenLabelKey] = TextBytes(tokenInfo, 0, 32);
			store.Attributes[Pkcs11CertificateStore.TokenManufacturerIdKey] = TextBytes(tokenInfo, 32, 32);
			store.Attributes[Pkcs11CertificateStore.TokenModelKey] = TextBytes(tokenInfo, 64, 16);
			store.Attributes[Pkcs11CertificateStore.SerialNumberKey] = TextBytes(tokenInfo, 80, 16);
			store.Attributes[Pkcs11CertificateStore.PublicKeyPemKey] = publicKeyPem;
			store.Attributes[Pkcs11CertificateStore.KeyIdKey] = id;
			store.Attributes[Pkcs11CertificateStore.CertNameKey] = Encoding.UTF8.GetString(label ?? new byte[0]);
			store.Attributes[Pkcs11CertificateStore.PrivateKeyHandleKey] = (ulong)(long)FindObject(CKO_PRIVATE_KEY, id);
			store.Attributes[Pkcs11CertificateStore.PublicKeyHandleKey] = (ulong)(long)publicKey;
			store.Attributes[Pkcs11CertificateStore.CertSubjectKey] = subject ?? new byte[0];
			if (selectedKeyId != null && ByteUtil.BytesEqual(id, selectedKeyId))
			{
				selectedKey = keys.Count;
			}
			keys.Add(new CertificateHandle2(20, store.Export(pin), pin, "*"));
		}

		/// <summary>An RSA or EC public key object as a "PUBLIC KEY" PEM block.</summary>
		private string PublicKeyPem(IntPtr publicKey)
		{
			CryptoKeyStore key = new CryptoKeyStore();
			byte[] modulus = GetAttribute(publicKey, CKA_MODULUS);
			if (modulus != null)
			{
				key.KeyType = 1;
				key.RsaKey.Modulus = modulus;
				key.RsaKey.Exponent = GetAttribute(publicKey, CKA_PUBLIC_EXPONENT);
			}
			else
			{
				// The curve's OID and the point, each DER as the standard keeps them.
				key.KeyType = 3;
				key.EcdsaKey.CurveOid = new DerStream(GetAttribute(publicKey, CKA_EC_PARAMS)).ReadOid();
				key.EcdsaKey.SetPublicPoint(new DerStream(GetAttribute(publicKey, CKA_EC_POINT)).ReadValue());
			}
			return KeyFileReader.GetPublicKeyPem(key);
		}

		/// <summary>The slots of the library; with tokenPresent only those holding a token.</summary>
		private ArrayList GetSlots(bool tokenPresent)
		{
			IntPtr count = Marshal.AllocHGlobal(8);
			IntPtr list = IntPtr.Zero;
			try
			{
				Marshal.WriteInt64(count, 0);
				Check(Call(C_GetSlotList, (IntPtr)(tokenPresent ? 1 : 0), IntPtr.Zero, count), "C_GetSlotList");
				list = Marshal.AllocHGlobal(Math.Max(1, (int)ReadUlong(count, 0)) * UlongSize);
				Check(Call(C_GetSlotList, (IntPtr)(tokenPresent ? 1 : 0), list, count), "C_GetSlotList");
				ArrayList slots = new ArrayList();
				for (int i = 0; i < (int)ReadUlong(count, 0); i++)
				{
					slots.Add((IntPtr)(long)ReadUlong(list, i * UlongSize));
				}
				return slots;
			}
			finally
			{
				Marshal.FreeHGlobal(count);
				Marshal.FreeHGlobal(list);
			}
		}

		/// <summary>CK_SLOT_INFO or CK_TOKEN_INFO of a slot, as raw bytes.</summary>
		private byte[] GetInfo(int function, IntPtr slot)
		{
			IntPtr info = Marshal.AllocHGlobal(512);
			try
			{
				Check(Call(function, slot, info), function == C_GetSlotInfo ? "C_GetSlotInfo" : "C_GetTokenInfo");
				byte[] result = new byte[512];
				Marshal.Copy(info, result, 0, result.Length);
				return result;
			}
			finally
			{
				Marshal.FreeHGlobal(info);
			}
		}

		/// <summary>The objects of a class on the token, of one id when id is not null.</summary>
		private ArrayList FindObjects(ulong objectClass, byte[] id)
		{
			byte[] classValue = ByteUtil.CopyRange(BitConverter.GetBytes(objectClass), 0, UlongSize);
			IntPtr template = id == null ? Template(new ulong[] { CKA_CLASS }, new byte[][] { classValue }) : Template(new ulong[] { CKA_CLASS, CKA_ID }, new byte[][] { classValue, id });
			IntPtr found = Marshal.AllocHGlobal(16);
			ArrayList objects = new ArrayList();
			try
			{
				Check(Call(C_FindObjectsInit, session, template, (IntPtr)(id == null ? 1 : 2)), "C_FindObjectsInit");
				try
				{
					while (true)
					{
						Marshal.WriteInt64(found, 8, 0);
						Check(Call(C_FindObjects, session, found, (IntPtr)1, found + 8), "C_FindObjects");
						if (ReadUlong(found, 8) == 0)
						{
							break;
						}
						objects.Add((IntPtr)(long)ReadUlong(found, 0));
					}
				}
				finally
				{
					Call(C_FindObjectsFinal, session);
				}
			}
			finally
			{
				Marshal.FreeHGlobal(template);
				Marshal.FreeHGlobal(found);
			}
			return objects;
		}

		/// <summary>The first object of a class and id, or 0.</summary>
		private IntPtr FindObject(ulong objectClass, byte[] id)
		{
			ArrayList objects = FindObjects(objectClass, id);
			return objects.Count > 0 ? (IntPtr)objects[0] : IntPtr.Zero;
		}

		/// <summary>An attribute's value, or null when the object has none to give.</summary>
		private byte[] GetAttribute(IntPtr handle, ulong type)
		{
			IntPtr template = Template(new ulong[] { type }, new byte[][] { null });
			ulong length;
			try
			{
				if (Call(C_GetAttributeValue, session, handle, template, (IntPtr)1) != CKR_OK)
				{
					return null;
				}
				length = ReadUlong(template, UlongSize + IntPtr.Size);
			}
			finally
			{
				Marshal.FreeHGlobal(template);
			}
			byte[] value = new byte[length];
			template = Template(new ulong[] { type }, new byte[][] { value });
			try
			{
				Check(Call(C_GetAttributeValue, session, handle, template, (IntPtr)1), "C_GetAttributeValue");
				Marshal.Copy(Marshal.ReadIntPtr(template, UlongSize), value, 0, value.Length);
				return value;
			}
			finally
			{
				Marshal.FreeHGlobal(template);
			}
		}

		/// <summary>
		/// A CK_ATTRIBUTE array with its values after it in one block: a null value asks the length
		/// (no buffer).
		/// </summary>
		private static IntPtr Template(ulong[] types, byte[][] values)
		{
			int size = AttributeSize * types.Length;
			foreach (byte[] value in values)
			{
				size += value == null ? 0 : value.Length;
			}
			IntPtr template = Marshal.AllocHGlobal(size);
			IntPtr data = template + AttributeSize * types.Length;
			for (int i = 0; i < types.Length; i++)
			{
				int length = values[i] == null ? 0 : values[i].Length;
				WriteUlong(template, i * AttributeSize, types[i]);
				Marshal.WriteIntPtr(template, i * AttributeSize + UlongSize, values[i] == null ? IntPtr.Zero : data);
				WriteUlong(template, i * AttributeSize + UlongSize + IntPtr.Size, (ulong)length);
				if (length > 0)
				{
					Marshal.Copy(values[i], 0, data, length);
				}
				data += length;
			}
			return template;
		}

		/// <summary>Calls a function of the library's list, holding the sync root.</summary>
		private int Call(int function, params IntPtr[] args)
		{
			lock (syncRoot)
			{
				if (functions == IntPtr.Zero)
				{
					throw new CryptoException("No PKCS#11 library is loaded.");
				}
				IntPtr pointer = Marshal.ReadIntPtr(functions, FunctionsOffset + function * IntPtr.Size);
				switch (args.Length)
				{
					case 1: return Marshal.GetDelegateForFunctionPointer<Call1>(pointer)(args[0]);
					case 2: return Marshal.GetDelegateForFunctionPointer<Call2>(pointer)(args[0], args[1]);
					case 3: return Marshal.GetDelegateForFunctionPointer<Call3>(pointer)(args[0], args[1], args[2]);
					case 4: return Marshal.GetDelegateForFunctionPointer<Call4>(pointer)(args[0], args[1], args[2], args[3]);
					default: return Marshal.GetDelegateForFunctionPointer<Call5>(pointer)(args[0], args[1], args[2], args[3], args[4]);
				}
			}
		}

		private static ulong ReadUlong(IntPtr data, int offset)
		{
			return UlongSize == 8 ? (ulong)Marshal.ReadInt64(data, offset) : (uint)Marshal.ReadInt32(data, offset);
		}

		private static ulong ReadUlong(byte[] data, int offset)
		{
			return UlongSize == 8 ? BitConverter.ToUInt64(data, offset) : BitConverter.ToUInt32(data, offset);
		}

		private static void WriteUlong(IntPtr data, int offset, ulong value)
		{
			if (UlongSize == 8)
			{
				Marshal.WriteInt64(data, offset, (long)value);
			}
			else
			{
				Marshal.WriteInt32(data, offset, (int)value);
			}
		}

		/// <summary>A blank-padded text field of an info structure, without the padding.</summary>
		private static string Text(byte[] info, int offset, int length)
		{
			return Encoding.UTF8.GetString(info, offset, length).TrimEnd(' ', '\0');
		}

		private static byte[] TextBytes(byte[] info, int offset, int length)
		{
			return Encoding.UTF8.GetBytes(Text(info, offset, length));
		}

		/// <summary>A failed call throws with its return code's name, which callers look for (CKR_PIN_INCORRECT, ...).</summary>
		private void Check(int rv, string function)
		{
			if (rv != CKR_OK)
			{
				throw new CryptoException(rv, function + " failed: " + ReturnCodeName(rv));
			}
		}

		private static string ReturnCodeName(int rv)
		{
			switch (rv)
			{
				case 0xA0: return "CKR_PIN_INCORRECT";
				case 0xA1: return "CKR_PIN_INVALID";
				case 0xA2: return "CKR_PIN_LEN_RANGE";
				case 0xA3: return "CKR_PIN_EXPIRED";
				case 0xA4: return "CKR_PIN_LOCKED";
				default: return "CKR 0x" + rv.ToString("X8");
			}
		}
	}
}
