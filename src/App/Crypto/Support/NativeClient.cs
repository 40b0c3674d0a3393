/*
 * Wraps a handle to a native object from the cbfsconnect20 library and exposes it in two
 * directions. In one direction, numbered native properties are offered as typed getter and setter
 * pairs, and each pair checks the native last-error code afterwards and throws
 * CacheFormatException on failure. In the other direction, native callbacks come in through the
 * static InvokeCallback, which finds the instance through the pinned GCHandle that was passed as
 * context at creation time. It then unmarshals the raw argument slots for each event id, calls the
 * owning IDriveComponent and writes the out-values back into the slots. On Mono under Unix or
 * macOS, strings travel as ANSI; everywhere else they travel as UTF-16. Dispose or the finalizer
 * destroys the native object and frees the GCHandle once.
 */
namespace App.Crypto.Support {
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

	unsafe partial class NativeClient : IDisposable {
		/// <summary>
		/// Every CBFS entry point below binds to this one library name. The OpenSSL and zlib
		/// imports further down name their own libraries.
		/// </summary>
		const string LibraryName = "cbfsconnect20";

		/// <summary>
		/// This is a normal GCHandle to this instance. Its IntPtr form is handed to Create as the
		/// callback context, and InvokeCallback turns it back into the instance. It roots the
		/// object until ReleaseResources frees it.
		/// </summary>
		GCHandle selfHandle;
		/// <summary>
		/// Takes the callback delegate, the context pointer, a string (null here) and a flag. The
		/// constructor passes 0 for the flag on Mono and 1 elsewhere. Returns IntPtr.Zero when the
		/// native object cannot be created.
		/// </summary>
		[DllImport(LibraryName, EntryPoint = "CBFSConnect_CBFS_Create", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
		static extern IntPtr Create(NativeCallback p0, IntPtr p1, string p2, int p3);
		[DllImport(LibraryName, EntryPoint = "CBFSConnect_CBFS_Destroy", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
		static extern int Destroy(IntPtr p0);
		[DllImport(LibraryName, EntryPoint = "CBFSConnect_CBFS_CheckIndex", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
		static extern int CheckIndex(IntPtr p0, int p1, int p2);
		
		/// <summary>
		/// The same native getter is declared several times, and the copies differ only in how the
		/// return value is marshaled. The arguments are the handle, a property id, an index and an
		/// int that every caller here passes as 0. The last argument is a pointer used only for
		/// 64-bit results. Because the return carries the value, callers detect failure afterwards
		/// with GetLastErrorCode.
		/// </summary>
		[DllImport(LibraryName, EntryPoint = "CBFSConnect_CBFS_Get", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
		unsafe static extern int GetInt(IntPtr p0, int p1, int p2, int p3, long* p4);
		[DllImport(LibraryName, EntryPoint = "CBFSConnect_CBFS_Get", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
		unsafe static extern int GetEnum(IntPtr p0, int p1, int p2, int p3, long* p4);
		[DllImport(LibraryName, EntryPoint = "CBFSConnect_CBFS_Get", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
		unsafe static extern int GetIntRaw(IntPtr p0, int p1, int p2, int p3, long* p4);
		/// <summary>
		/// The IntPtr returned here is ignored by GetProperty18, GetProperty22 and GetProperty44.
		/// They pass the address of a local long instead and read the 64-bit result from it.
		/// </summary>
		[DllImport(LibraryName, EntryPoint = "CBFSConnect_CBFS_Get", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
		unsafe static extern IntPtr GetLong(IntPtr p0, int p1, int p2, int p3, long* p4);
		[DllImport(LibraryName, EntryPoint = "CBFSConnect_CBFS_Get", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
		unsafe static extern bool GetBool(IntPtr p0, int p1, int p2, int p3, long* p4);
		/// <summary>
		/// Returns a pointer to a native ANSI string. Callers convert it with PtrToStringAnsi and
		/// do not free it.
		/// </summary>
		[DllImport(LibraryName, EntryPoint = "CBFSConnect_CBFS_Get", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
		unsafe static extern IntPtr GetString(IntPtr p0, int p1, int p2, int p3, long* p4);
		/// <summary>
		/// This is the wide variant, called with the property id plus 10000 (for example 10005 for
		/// property 5). The result is read with PtrToStringUni.
		/// </summary>
		[DllImport(LibraryName, EntryPoint = "CBFSConnect_CBFS_Get", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
		unsafe static extern IntPtr GetStringW(IntPtr p0, int p1, int p2, int p3, long* p4);
		
		[DllImport(LibraryName, EntryPoint = "CBFSConnect_CBFS_Get", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
		unsafe static extern IntPtr GetBytes(IntPtr p0, int p1, int p2, int* p3, long* p4);
		/// <summary>
		/// The Set variants return the error code directly. Zero means success, and on any other
		/// value callers fetch the message with ReadLastError.
		/// </summary>
		[DllImport(LibraryName, EntryPoint = "CBFSConnect_CBFS_Set", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
		static extern int SetInt(IntPtr p0, int p1, int p2, int p3, int p4);
		[DllImport(LibraryName, EntryPoint = "CBFSConnect_CBFS_Set", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
		static extern int SetEnum(IntPtr p0, int p1, int p2, int p3, int p4);
		[DllImport(LibraryName, EntryPoint = "CBFSConnect_CBFS_Set", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
		static extern int SetIntRaw(IntPtr p0, int p1, int p2, int p3, int p4);
		/// <summary>
		/// AsAny lets the marshaler choose the native layout from the runtime type of the object
		/// passed.
		/// </summary>
		[DllImport(LibraryName, EntryPoint = "CBFSConnect_CBFS_Set", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
		static extern int SetObject(IntPtr p0, int p1, int p2, [MarshalAs(UnmanagedType.AsAny)] object p3, int p4);
		/// <summary>
		/// Passed by reference, so the native side receives a pointer to the 64-bit value. This
		/// mirrors GetLong, which also exchanges 64-bit values through a pointer.
		/// </summary>
		[DllImport(LibraryName, EntryPoint = "CBFSConnect_CBFS_Set", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
		static extern int SetLong(IntPtr p0, int p1, int p2, [MarshalAs(UnmanagedType.I8)] ref long p3, int p4);
		[DllImport(LibraryName, EntryPoint = "CBFSConnect_CBFS_Set", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
		static extern int SetBool(IntPtr p0, int p1, int p2, bool p3, int p4);
		[DllImport(LibraryName, EntryPoint = "CBFSConnect_CBFS_Set", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
		static extern int SetString(IntPtr p0, int p1, int p2, string p3, int p4);
		/// <summary>
		/// With CharSet.Unicode the string argument is marshaled as UTF-16. This pairs with the
		/// +10000 property ids used for wide access.
		/// </summary>
		[DllImport(LibraryName, EntryPoint = "CBFSConnect_CBFS_Set", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
		static extern int SetStringW(IntPtr p0, int p1, int p2, string p3, int p4);
		
		[DllImport(LibraryName, EntryPoint = "CBFSConnect_CBFS_Set", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
		static extern int SetPointer(IntPtr p0, int p1, int p2, IntPtr p3, int p4);
		[DllImport(LibraryName, EntryPoint = "CBFSConnect_CBFS_Do", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
		unsafe static extern int Do(IntPtr p0, int p1, int p2, IntPtr* p3, int* p4, long* p5);
		
		/// <summary>
		/// EventString chooses between this ANSI form and the wide form below by its option
		/// argument.
		/// </summary>
		[DllImport(LibraryName, EntryPoint = "CBFSConnect_EvtStr", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
		static extern IntPtr EvtStr(IntPtr p0, int p1, string p2, int p3);
		[DllImport(LibraryName, EntryPoint = "CBFSConnect_EvtStr", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
		static extern IntPtr EvtStrW(IntPtr p0, int p1, string p2, int p3);
		
		/// <summary>
		/// The last-error slot reports failures of property Get and Set calls. It is separate from
		/// the event-error slot read further down.
		/// </summary>
		[DllImport(LibraryName, EntryPoint = "CBFSConnect_CBFS_GetLastErrorCode", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
		static extern int GetLastErrorCode(IntPtr p0);
		[DllImport(LibraryName, EntryPoint = "CBFSConnect_CBFS_GetLastError", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
		static extern IntPtr GetLastError(IntPtr p0);
		[DllImport(LibraryName, EntryPoint = "CBFSConnect_CBFS_SetLastErrorAndCode", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
		static extern int SetLastErrorAndCode(IntPtr p0, int p1, string p2);
		
		/// <summary>
		/// The event-error slot is what InvokeCallback returns to the native caller after each
		/// event. It is set through SetEventError and cleared by ThrowEventError.
		/// </summary>
		[DllImport(LibraryName, EntryPoint = "CBFSConnect_CBFS_GetEventErrorCode", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
		static extern int GetEventErrorCode(IntPtr p0);
		[DllImport(LibraryName, EntryPoint = "CBFSConnect_CBFS_GetEventError", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
		static extern IntPtr GetEventError(IntPtr p0);
		[DllImport(LibraryName, EntryPoint = "CBFSConnect_CBFS_SetEventErrorAndCode", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
		static extern int SetEventErrorAndCode(IntPtr p0, int p1, string p2);
		
		/// <summary>
		/// These three imports come from OpenSSL's crypto and ssl libraries and from zlib. They are
		/// called only by PreloadNativeLibraries, so that those libraries get loaded on Mono under
		/// Unix or macOS.
		/// </summary>
		[DllImport("crypto")]
		protected static extern void X509_TRUST_cleanup();
		[DllImport("ssl")]
		protected static extern void SSL_load_error_strings();
		[DllImport("libz")]
		protected static extern int inflateEnd(IntPtr p0);

		/// <summary>
		/// Option 1 selects the ANSI entry point and option 2 the wide one. The option is also
		/// forwarded to the native call unchanged. Any other value throws CacheFormatException with
		/// code -1 before native code is reached.
		/// </summary>
		static IntPtr EventString(IntPtr target, int id, string value, int option) {
			int mode = option;
			switch (mode) {
			case 1:
				return EvtStr(target, id, value, option);
			case 2:
				return EvtStrW(target, id, value, option);
			default:
				throw new CacheFormatException(-1, "Fatal error: invalid EvtStr option.");
			}
		}

		/// <summary>
		/// Converts a DateTime to a FILETIME for writing back into callback slots, and returns 0
		/// where a FILETIME cannot hold the value. A Utc or Unspecified value in 1600 gives 0. A
		/// Local value gives 0 only if its UTC form falls before 1601; for example, 1601-01-01
		/// 00:30 at UTC+1 is 1600-12-31 23:30 UTC, so the result is 0. A Local 2020 value falls
		/// through to ToFileTimeUtc, which converts it to UTC. Unspecified values are treated as
		/// UTC.
		/// </summary>
		static long ToFileTime(DateTime value) {
			// The outer test catches every Local value plus any value whose own year is before
			// 1601. The inner test then keeps only the Local values whose UTC year is still 1601
			// or later.
			if (value.Kind == DateTimeKind.Local || value.Year < 1601) {
				if (value.Kind != DateTimeKind.Local || value.ToUniversalTime().Year < 1601) {
					return 0;
				}
			}
			
			// Reached only for dates of 1601 or later in UTC terms, which keeps ToFileTimeUtc from
			// throwing ArgumentOutOfRangeException for earlier dates.
			return value.ToFileTimeUtc();
		}

		/// <summary>
		/// The handle is zero before Create succeeds and again after ReleaseResources. Every
		/// property accessor checks it and returns a default instead of calling native code.
		/// </summary>
		IntPtr handle = IntPtr.Zero;
		/// <summary>
		/// Reads the message that belongs to the most recent Get or Set failure on the target
		/// handle and returns it as a managed string.
		/// </summary>
		string ReadLastError(IntPtr target) { return string.Copy(Marshal.PtrToStringAnsi(GetLastError(target))); }

		int ReadLastErrorCode(IntPtr target) { return GetLastErrorCode(target); }
		/// <summary>
		/// The event-error counterpart of ReadLastError. It is used by CheckError to build the
		/// exception message.
		/// </summary>
		string ReadEventError(IntPtr target) { return string.Copy(Marshal.PtrToStringAnsi(GetEventError(target))); }
		
		/// <summary>
		/// Holding the delegate in a field keeps it from being garbage collected while native code
		/// still holds the function pointer created from it in the constructor.
		/// </summary>
		NativeCallback callback;
		int ReadEventErrorCode(IntPtr target) { return GetEventErrorCode(target); }
		/// <summary>
		/// A null argument clears the native event error by setting code 0 with a null message.
		/// Otherwise the code comes from error._Qo() and the text from error._PvA(), and
		/// InvokeCallback later returns that code to the native caller.
		/// </summary>
		public void SetEventError(CacheFormatException error) { if (error == null) { SetEventErrorAndCode(handle, 0, null); return; } SetEventErrorAndCode(handle, error._Qo(), error._PvA()); }

		/// <summary>
		/// Clears the pending event error before throwing, so that a later CheckError or callback
		/// return does not report the same failure again.
		/// </summary>
		void ThrowEventError() {
			CacheFormatException error = CheckError();
			if (error != null) {
				SetEventError(null);
				throw error;
			}
		}

		/// <summary>
		/// Returns null when the handle is already released or when the native event-error code is
		/// 0. Otherwise it pairs the code with the native message in a new exception, and it does
		/// not clear the native state.
		/// </summary>
		protected CacheFormatException CheckError() {
			if (handle == IntPtr.Zero) {
				return null;
			}
			int code = ReadEventErrorCode(handle);
			if (code != 0) {
				return new CacheFormatException(code, ReadEventError(handle));
			}
			return null;
		}

		/// <summary>
		/// Defaults to true. In this class the flag is only stored and returned.
		/// </summary>
		bool raiseErrors = true;
		public void SetRaiseErrors(bool value) { raiseErrors = value; }
		public bool GetRaiseErrors() { return raiseErrors; }

		/// <summary>
		/// Maps integer ids to managed streams. Stream callbacks pass a pointer to such an id in
		/// their first argument slot.
		/// </summary>
		Dictionary<int, Stream> streams = new Dictionary<int, Stream>();

		/// <summary>
		/// The owner cast to IDriveComponent. Every non-stream callback is forwarded to it, and
		/// InvokeCallback does nothing if it is null.
		/// </summary>
		IDriveComponent component;
		/// <summary>
		/// Set by ReleaseResources so that repeated Dispose calls or a later finalizer skip Destroy
		/// and GCHandle.Free.
		/// </summary>
		bool disposed;
		/// <summary>
		/// The order matters. The GCHandle and the delegate field must exist before Create, because
		/// Create receives both. Throws InvalidCastException if owner is not an IDriveComponent.
		/// The context argument is not used.
		/// </summary>
		public NativeClient(Object owner, Object context, string setting) {
			component = (IDriveComponent)owner;
			selfHandle = GCHandle.Alloc(this);
			unsafe {
				callback = InvokeCallback;
			}
			// IsMono selects the flag: 0 on Mono under Unix or macOS, and 1 in every other case,
			// including Mono on Windows.
			handle = Create(callback, (IntPtr)selfHandle, null, IsMono() ? 0 : 1);
			if (handle == IntPtr.Zero) {
				// Creation failure is reported as code -1, the same fatal code EventString uses.
				throw new CacheFormatException(-1, "Fatal error: cannot create internal object.");
			}
			// Hands the setting string to the new native object as property 249 before any helper
			// object can use it. The ANSI SetString is used here, whatever the platform.
			SetString(handle, 249, 0, setting, 0);
			// Each helper receives this instance, so it reaches the same native handle.
			fileOperations = new FileOperations(this);
			directoryOperations = new DirectoryOperations(this);
			shareOperations = new ShareOperations(this);
			serviceOperations = new ServiceOperations(this);
			
		}

		/// <summary>
		/// Runs only if Dispose was not called. It does the same release as Dispose, since
		/// ReleaseResources does not branch on the disposing flag.
		/// </summary>
		~NativeClient() {
			ReleaseResources(false);
		}

		/// <summary>
		/// A nullable cache, so IsMono computes the runtime test once and then reuses it.
		/// </summary>
		static bool? isMono;
		/// <summary>
		/// Any exception from preloading is swallowed, so a missing OpenSSL or zlib library never
		/// makes type initialization fail.
		/// </summary>
		static NativeClient() {
			isMono = null;
			try { PreloadNativeLibraries(); } catch {}
		}

		/// <summary>
		/// Calling one export from each library makes the runtime resolve and load it. inflateEnd
		/// with a null stream only returns an error code, and that code is ignored here.
		/// </summary>
		static void PreloadNativeLibraries() {
			// This is the same test as IsMono, repeated here so the static constructor does not
			// depend on the cache.
			bool onMono = ((Type.GetType("Mono.Runtime") != null) && (Environment.OSVersion.Platform == PlatformID.Unix || Environment.OSVersion.Platform == PlatformID.MacOSX));
			if (onMono) {
				inflateEnd(IntPtr.Zero);
				X509_TRUST_cleanup();
				SSL_load_error_strings();
			}
		}

		/// <summary>
		/// Returns true only when the Mono.Runtime type is present and the platform is Unix or
		/// MacOSX. Mono on Windows therefore counts as false and uses the wide string paths.
		/// </summary>
		static bool IsMono() { if (isMono == null) { isMono = ((Type.GetType("Mono.Runtime") != null) && (Environment.OSVersion.Platform == PlatformID.Unix || Environment.OSVersion.Platform == PlatformID.MacOSX)); } return (bool)isMono; }

		/// <summary>
		/// SuppressFinalize after the release keeps the finalizer from running ReleaseResources a
		/// second time.
		/// </summary>
		public void Dispose() {
			ReleaseResources(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Callable directly as well as from Dispose and the finalizer. The lock serializes the
		/// Destroy call, and clearing the handle makes every accessor afterwards a no-op that
		/// returns its default.
		/// </summary>
		public void ReleaseResources(bool disposing) {
			if (!disposed) {
				lock (this) {
					if (handle != IntPtr.Zero) {
						Destroy(handle);
					}
					handle = IntPtr.Zero;

					// Freeing the GCHandle drops the root on this instance. Any later callback
					// that still carried the old context would find no valid target.
					selfHandle.Free();
				}
			}
			// Set even when the block above was skipped, so the method stays idempotent.
			disposed = true;
		}

		/// <summary>
		/// Reads a 32-bit stream id from the given address, then looks it up.
		/// </summary>
		internal Stream GetStreamByHandle(IntPtr pointer) {
			return GetStream(Marshal.ReadInt32(pointer));
		}

		/// <summary>
		/// Returns null for an id with no registered stream. TryGetValue leaves the out variable
		/// null in that case.
		/// </summary>
		internal Stream GetStream(int id) {
			Stream stream = null;
			streams.TryGetValue(id, out stream);
			return stream;
		}

		/// <summary>
		/// This is the native callback entry. Each argument slot is pointer-sized. Ints and bools
		/// travel by value in the slot (nonzero means true), 64-bit values and FILETIMEs are
		/// reached by pointer, and strings are reached by pointer and decoded as ANSI on Mono or
		/// UTF-16 elsewhere. Out-parameters are wrapped in one-element arrays and written back
		/// after the component call. The return value is the current event error code, so an error
		/// the component records through SetEventError reaches the native caller.
		/// </summary>
		internal static unsafe int InvokeCallback(IntPtr context, int eventId, int paramCount, IntPtr* args, int* lengths) {
			NativeClient client;
			// The context is the IntPtr form of selfHandle created in the constructor. Casting it
			// back recovers the GCHandle, and its Target is this instance.
			GCHandle gcHandle = (GCHandle)context;
			client = (NativeClient)gcHandle.Target;
			// A return of 0 tells the native side there is no error when there is no instance or
			// no component to dispatch to.
			if (client == null || client.component == null) return 0;
			// Keeps the managed task on this operating-system thread until EndThreadAffinity runs
			// after the switch.
			Thread.BeginThreadAffinity();
			switch (eventId) {
			// This case reads from a stream. Slot 0 points to the stream id and lengths[1] holds
			// the requested byte count, which is replaced by the count actually read. The whole
			// buffer is copied to slot 1, so for a 4096-byte request where Read returns 1000, 4096
			// bytes are copied and the last 3096 are zeros.
			case 500: {
				Stream stream = client.GetStreamByHandle(*args);
				byte[] buffer = new byte[*(lengths + 1)];
				*(lengths + 1) = stream.Read(buffer, 0, buffer.Length);
				System.Runtime.InteropServices.Marshal.Copy(buffer, 0, args[1], buffer.Length);
				break;
			}
			// This case writes to a stream. It copies lengths[1] bytes from the native buffer in
			// slot 1 and writes them all, then reports the full length as written.
			case 501: {
				Stream stream = client.GetStreamByHandle(*args);
				byte[] buffer = new byte[*(lengths + 1)];
				System.Runtime.InteropServices.Marshal.Copy(args[1], buffer, 0, *(lengths + 1));
				stream.Write(buffer, 0, buffer.Length);
				*(lengths + 1) = buffer.Length;
				break;
			}
			// This case seeks. Slot 1 points to a 64-bit offset and slot 2 to an int cast to
			// SeekOrigin (0 Begin, 1 Current, 2 End). The new position overwrites the offset
			// location as a pointer-sized value.
			case 502: {
				Stream stream = client.GetStreamByHandle(*args);
				long offset = Marshal.ReadInt64(args[1]);
				SeekOrigin origin = (SeekOrigin)Marshal.ReadInt32(args[2]);
				Marshal.WriteIntPtr(args[1], (IntPtr)stream.Seek(offset, origin));
				break;
			}
			// This case flushes the stream named by slot 0.
			case 503: {
				Stream stream = client.GetStreamByHandle(*args);
				stream.Flush();
				break;
			}
			// This case closes the stream. Unlike the other stream events it tolerates an unknown
			// id by skipping the Close call. The entry stays in the dictionary.
			case 504: {
				Stream stream = client.GetStreamByHandle(*args);
				if (stream != null) {
					stream.Close();
				}
				break;
			}
			// This case reports the stream length, written pointer-sized into the location slot 1
			// points to.
			case 506: {
				Stream stream = client.GetStreamByHandle(*args);
				Marshal.WriteIntPtr(args[1], (IntPtr)stream.Length);
				break;
			}
			// This is the first component event. A path-like string comes in slot 0 and a 64-bit
			// value through the pointer in slot 1. Slots 2 to 5 are in/out and are copied back
			// after _uXb returns.
			case 1: {
				// This decoding pattern recurs in every event below. It must match the marshaling
				// side chosen at Create: ANSI on Mono under Unix or macOS, and UTF-16 elsewhere.
				string arg0 = ((IsMono())?(Marshal.PtrToStringAnsi(*(args + 0))):(Marshal.PtrToStringUni(*(args + 0))));
				long arg1 = Marshal.ReadInt64(args[1]);
				// A one-element array lets the component replace the pointer-sized value. Whatever
				// sits in arg2[0] afterwards is stored back into slot 2.
				IntPtr[] arg2 = {args[2]};
				IntPtr[] arg3 = {args[3]};
				// Any nonzero slot value reads as true. On the way back, true is written as
				// exactly 1 and false as 0.
				bool[] arg4 = {(args[4] != IntPtr.Zero)};
				// Only the low 32 bits of the pointer-sized slot are kept.
				int[] arg5 = {(int)args[5]};
				client.component._uXb(arg0, arg1, arg2, arg3, arg4, arg5);
				args[2] = arg2[0];
				args[3] = arg3[0];
				args[4] = (arg4[0]) ? (IntPtr)1 : IntPtr.Zero;
				args[5] = (IntPtr)arg5[0];
				break;
			}
			// In this event only slot 4 is in/out. Slots 2 and 3 are passed to _XFd as raw
			// pointers and never rewritten.
			case 2: {
				string arg0 = ((IsMono())?(Marshal.PtrToStringAnsi(*(args + 0))):(Marshal.PtrToStringUni(*(args + 0))));
				long arg1 = Marshal.ReadInt64(args[1]);
				IntPtr arg2 = args[2];
				IntPtr arg3 = args[3];
				int[] arg4 = {(int)args[4]};
				client.component._XFd(arg0, arg1, arg2, arg3, arg4);
				args[4] = (IntPtr)arg4[0];
				break;
			}
			// In this event slot 1 (a pointer) and slot 3 (an int) are written back. Slot 2 goes
			// through as a raw pointer.
			case 3: {
				string arg0 = ((IsMono())?(Marshal.PtrToStringAnsi(*(args + 0))):(Marshal.PtrToStringUni(*(args + 0))));
				IntPtr[] arg1 = {args[1]};
				IntPtr arg2 = args[2];
				int[] arg3 = {(int)args[3]};
				client.component._uqC(arg0, arg1, arg2, arg3);
				args[1] = arg1[0];
				args[3] = (IntPtr)arg3[0];
				break;
			}
			// Slot 1 is a by-value bool and slot 2 points to a 64-bit value. Of the remaining
			// slots, only slot 5 is copied back after _krb.
			case 4: {
				string arg0 = ((IsMono())?(Marshal.PtrToStringAnsi(*(args + 0))):(Marshal.PtrToStringUni(*(args + 0))));
				bool arg1 = (args[1] == IntPtr.Zero) ? false : true;
				long arg2 = Marshal.ReadInt64(args[2]);
				IntPtr arg3 = args[3];
				IntPtr arg4 = args[4];
				int[] arg5 = {(int)args[5]};
				client.component._krb(arg0, arg1, arg2, arg3, arg4, arg5);
				args[5] = (IntPtr)arg5[0];
				break;
			}
			// The argument layout matches the next case. Slots 2, 3 and 5 are in/out and slot 4 is
			// an input pointer.
			case 5: {
				string arg0 = ((IsMono())?(Marshal.PtrToStringAnsi(*(args + 0))):(Marshal.PtrToStringUni(*(args + 0))));
				long arg1 = Marshal.ReadInt64(args[1]);
				IntPtr[] arg2 = new IntPtr[] { args[2]};
				IntPtr[] arg3 = new IntPtr[] { args[3]};
				IntPtr arg4 = args[4];
				int[] arg5 = {(int)args[5]};
				client.component._vE(arg0, arg1, arg2, arg3, arg4, arg5);
				args[2] = arg2[0];
				args[3] = arg3[0];
				args[5] = (IntPtr)arg5[0];
				break;
			}
			// The layout is the same as the previous case but dispatches to _w7c.
			case 6: {
				string arg0 = ((IsMono())?(Marshal.PtrToStringAnsi(*(args + 0))):(Marshal.PtrToStringUni(*(args + 0))));
				long arg1 = Marshal.ReadInt64(args[1]);
				IntPtr[] arg2 = new IntPtr[] { args[2]};
				IntPtr[] arg3 = new IntPtr[] { args[3]};
				IntPtr arg4 = args[4];
				int[] arg5 = {(int)args[5]};
				client.component._w7c(arg0, arg1, arg2, arg3, arg4, arg5);
				args[2] = arg2[0];
				args[3] = arg3[0];
				args[5] = (IntPtr)arg5[0];
				break;
			}
			// No string is involved. Slot 0 is a raw pointer and slot 1 an int that _1Ob may
			// change.
			case 7: {
				IntPtr arg0 = *(args + 0);
				int[] arg1 = {(int)args[1]};
				client.component._1Ob(arg0, arg1);
				args[1] = (IntPtr)arg1[0];
				break;
			}
			// Five ints travel by value in slots 1 to 5 and two 64-bit values through the pointers
			// in slots 6 and 7. Slots 8 to 10 are in/out.
			case 8: {
				string arg0 = ((IsMono())?(Marshal.PtrToStringAnsi(*(args + 0))):(Marshal.PtrToStringUni(*(args + 0))));
				int arg1 = (int)args[1];
				int arg2 = (int)args[2];
				int arg3 = (int)args[3];
				int arg4 = (int)args[4];
				int arg5 = (int)args[5];
				long arg6 = Marshal.ReadInt64(args[6]);
				long arg7 = Marshal.ReadInt64(args[7]);
				IntPtr[] arg8 = new IntPtr[] { args[8]};
				IntPtr[] arg9 = new IntPtr[] { args[9]};
				int[] arg10 = {(int)args[10]};
				client.component._jeb(arg0, arg1, arg2, arg3, arg4, arg5, arg6, arg7, arg8, arg9, arg10);
				args[8] = arg8[0];
				args[9] = arg9[0];
				args[10] = (IntPtr)arg10[0];
				break;
			}
			// Two strings come in slots 0 and 1, both decoded the same way. Slot 2 points to a
			// 64-bit input and slots 3 to 5 are written back.
			case 9: {
				string arg0 = ((IsMono())?(Marshal.PtrToStringAnsi(*(args + 0))):(Marshal.PtrToStringUni(*(args + 0))));
				string arg1 = ((IsMono())?(Marshal.PtrToStringAnsi(*(args + 1))):(Marshal.PtrToStringUni(*(args + 1))));
				long arg2 = Marshal.ReadInt64(args[2]);
				IntPtr[] arg3 = new IntPtr[] { args[3]};
				IntPtr[] arg4 = new IntPtr[] { args[4]};
				int[] arg5 = {(int)args[5]};
				client.component._2eC(arg0, arg1, arg2, arg3, arg4, arg5);
				args[3] = arg3[0];
				args[4] = arg4[0];
				args[5] = (IntPtr)arg5[0];
				break;
			}
			// This is the smallest string event: a string, one pointer-sized in/out value and one
			// int in/out.
			case 10: {
				string arg0 = ((IsMono())?(Marshal.PtrToStringAnsi(*(args + 0))):(Marshal.PtrToStringUni(*(args + 0))));
				IntPtr[] arg1 = new IntPtr[] { args[1]};
				int[] arg2 = {(int)args[2]};
				client.component._Nd(arg0, arg1, arg2);
				args[1] = arg1[0];
				args[2] = (IntPtr)arg2[0];
				break;
			}
			// The conditional yields the same pointer either way, with zero staying IntPtr.Zero.
			// Slot 2 is an int and slot 3 points to a 64-bit input.
			case 11: {
				string arg0 = ((IsMono())?(Marshal.PtrToStringAnsi(*(args + 0))):(Marshal.PtrToStringUni(*(args + 0))));
				IntPtr arg1 = (((long)(args[1]))==0) ? IntPtr.Zero : new IntPtr((long)(args[1]));
				int arg2 = (int)args[2];
				long arg3 = Marshal.ReadInt64(args[3]);
				IntPtr[] arg4 = new IntPtr[] { args[4]};
				IntPtr[] arg5 = new IntPtr[] { args[5]};
				int[] arg6 = {(int)args[6]};
				client.component._zJ(arg0, arg1, arg2, arg3, arg4, arg5, arg6);
				args[4] = arg4[0];
				args[5] = arg5[0];
				args[6] = (IntPtr)arg6[0];
				break;
			}
			// A single int lives in slot 0 itself. _kN may change it and the new value is stored
			// back in place.
			case 12: {
				int[] arg0 = {(int)(*(args + 0))};
				client.component._kN(arg0);
				*(args + 0) = (IntPtr)arg0[0];
				break;
			}
			// This is the widest event. Slots 5 and 6 carry strings the component may replace,
			// slots 7 to 10 point to FILETIMEs, and slots 11 to 15 point to 64-bit values, all
			// in/out. Slot 16 is a 64-bit input only, and slots 17 to 20 are in/out slot values.
			case 13: {
				string arg0 = ((IsMono())?(Marshal.PtrToStringAnsi(*(args + 0))):(Marshal.PtrToStringUni(*(args + 0))));
				string arg1 = ((IsMono())?(Marshal.PtrToStringAnsi(*(args + 1))):(Marshal.PtrToStringUni(*(args + 1))));
				bool arg2 = (args[2] == IntPtr.Zero) ? false : true;
				bool arg3 = (args[3] == IntPtr.Zero) ? false : true;
				bool[] arg4 = {(args[4] == IntPtr.Zero) ? false : true};
				// The string behind slot 5 is decoded first, so the component sees the current
				// value before it may replace it.
				string[] arg5 = {((IsMono())?(Marshal.PtrToStringAnsi(args[5])):(Marshal.PtrToStringUni(args[5])))};
				string[] arg6 = {((IsMono())?(Marshal.PtrToStringAnsi(args[6])):(Marshal.PtrToStringUni(args[6])))};
				// A FILETIME of 0 becomes 1601-01-01 UTC. Written back through ToFileTime, that
				// date gives 0 again, so an untouched zero survives the round trip. A negative
				// FILETIME makes FromFileTimeUtc throw before the component is called.
				DateTime[] arg7 = {DateTime.FromFileTimeUtc(Marshal.ReadInt64(args[7]))};
				DateTime[] arg8 = {DateTime.FromFileTimeUtc(Marshal.ReadInt64(args[8]))};
				DateTime[] arg9 = {DateTime.FromFileTimeUtc(Marshal.ReadInt64(args[9]))};
				DateTime[] arg10 = {DateTime.FromFileTimeUtc(Marshal.ReadInt64(args[10]))};
				long[] arg11 = {Marshal.ReadInt64(args[11])};
				long[] arg12 = {Marshal.ReadInt64(args[12])};
				long[] arg13 = {Marshal.ReadInt64(args[13])};
				long[] arg14 = {Marshal.ReadInt64(args[14])};
				long[] arg15 = {Marshal.ReadInt64(args[15])};
				long arg16 = Marshal.ReadInt64(args[16]);
				IntPtr[] arg17 = new IntPtr[] { args[17]};
				IntPtr[] arg18 = new IntPtr[] { args[18]};
				IntPtr[] arg19 = new IntPtr[] { args[19]};
				int[] arg20 = {(int)args[20]};
				// All twenty-one values are passed positionally to _suB, and the array-wrapped
				// ones are read back below.
				client.component._suB(arg0, arg1, arg2, arg3, arg4, arg5, arg6, arg7, arg8, arg9, arg10, arg11, arg12, arg13, arg14, arg15, arg16, arg17, arg18, arg19, arg20);
				// The bool goes back as exactly 1 or 0 in the slot itself.
				args[4] = (arg4[0]) ? (IntPtr)1 : IntPtr.Zero;
				*(lengths + 5) = _EAc(arg5[0], args[5], *(lengths + 5));
				*(lengths + 6) = _EAc(arg6[0], args[6], *(lengths + 6));
				// ToFileTime writes 0 for any date before 1601 in UTC, rather than letting
				// ToFileTimeUtc throw.
				Marshal.WriteInt64(args[7], ToFileTime(arg7[0]));
				Marshal.WriteInt64(args[8], ToFileTime(arg8[0]));
				Marshal.WriteInt64(args[9], ToFileTime(arg9[0]));
				Marshal.WriteInt64(args[10], ToFileTime(arg10[0]));
				// The 64-bit outputs are written through the same pointers they were read from.
				Marshal.WriteInt64(args[11], arg11[0]);
				Marshal.WriteInt64(args[12], arg12[0]);
				Marshal.WriteInt64(args[13], arg13[0]);
				Marshal.WriteInt64(args[14], arg14[0]);
				Marshal.WriteInt64(args[15], arg15[0]);
				args[17] = arg17[0];
				args[18] = arg18[0];
				args[19] = arg19[0];
				args[20] = (IntPtr)arg20[0];
				break;
			}
			// Slot 1 is an in/out bool and slot 2 a replaceable string. Slot 3 points to an in/out
			// 64-bit value, slot 4 to an input-only one, and slots 5 to 8 are written back.
			case 14: {
				string arg0 = ((IsMono())?(Marshal.PtrToStringAnsi(*(args + 0))):(Marshal.PtrToStringUni(*(args + 0))));
				bool[] arg1 = {(args[1] == IntPtr.Zero) ? false : true};
				string[] arg2 = {((IsMono())?(Marshal.PtrToStringAnsi(args[2])):(Marshal.PtrToStringUni(args[2])))};
				long[] arg3 = {Marshal.ReadInt64(args[3])};
				long arg4 = Marshal.ReadInt64(args[4]);
				IntPtr[] arg5 = new IntPtr[] { args[5]};
				IntPtr[] arg6 = new IntPtr[] { args[6]};
				IntPtr[] arg7 = new IntPtr[] { args[7]};
				int[] arg8 = {(int)args[8]};
				// _wDB receives the string as a one-element array. Its final content, together
				// with slot 2's pointer and length, goes to _EAc, whose result replaces
				// lengths[2].
				client.component._wDB(arg0, arg1, arg2, arg3, arg4, arg5, arg6, arg7, arg8);
				args[1] = (arg1[0]) ? (IntPtr)1 : IntPtr.Zero;
				*(lengths + 2) = _EAc(arg2[0], args[2], *(lengths + 2));
				Marshal.WriteInt64(args[3], arg3[0]);
				args[5] = arg5[0];
				args[6] = arg6[0];
				args[7] = arg7[0];
				args[8] = (IntPtr)arg8[0];
				break;
			}
			// This matches the previous case except for an extra in/out 64-bit value behind slot
			// 4. Everything after it shifts by one slot.
			case 15: {
				string arg0 = ((IsMono())?(Marshal.PtrToStringAnsi(*(args + 0))):(Marshal.PtrToStringUni(*(args + 0))));
				bool[] arg1 = {(args[1] == IntPtr.Zero) ? false : true};
				string[] arg2 = {((IsMono())?(Marshal.PtrToStringAnsi(args[2])):(Marshal.PtrToStringUni(args[2])))};
				long[] arg3 = {Marshal.ReadInt64(args[3])};
				long[] arg4 = {Marshal.ReadInt64(args[4])};
				long arg5 = Marshal.ReadInt64(args[5]);
				IntPtr[] arg6 = new IntPtr[] { args[6]};
				IntPtr[] arg7 = new IntPtr[] { args[7]};
				IntPtr[] arg8 = new IntPtr[] { args[8]};
				int[] arg9 = {(int)args[9]};
				client.component._UeC(arg0, arg1, arg2, arg3, arg4, arg5, arg6, arg7, arg8, arg9);
				args[1] = (arg1[0]) ? (IntPtr)1 : IntPtr.Zero;
				*(lengths + 2) = _EAc(arg2[0], args[2], *(lengths + 2));
				Marshal.WriteInt64(args[3], arg3[0]);
				Marshal.WriteInt64(args[4], arg4[0]);
				args[6] = arg6[0];
				args[7] = arg7[0];
				args[8] = arg8[0];
				args[9] = (IntPtr)arg9[0];
				break;
			}
			// Slot 0 carries an int by value and slot 1 a string. Nothing is written back, so only
			// the event error code returns to the caller.
			case 16: {
				int arg0 = (int)(*(args + 0));
				string arg1 = ((IsMono())?(Marshal.PtrToStringAnsi(*(args + 1))):(Marshal.PtrToStringUni(*(args + 1))));
				client.component._xM(arg0, arg1);
				break;
			}
			// Slot 1 passes to _1tA as an input pointer. Only the int in slot 2 can change.
			case 17: {
				string arg0 = ((IsMono())?(Marshal.PtrToStringAnsi(*(args + 0))):(Marshal.PtrToStringUni(*(args + 0))));
				IntPtr arg1 = args[1];
				int[] arg2 = {(int)args[2]};
				client.component._1tA(arg0, arg1, arg2);
				args[2] = (IntPtr)arg2[0];
				break;
			}
			// Two pointer-and-int pairs sit in slots 2 and 3 and in slots 4 and 5. Slots 6 to 8
			// are in/out.
			case 18: {
				string arg0 = ((IsMono())?(Marshal.PtrToStringAnsi(*(args + 0))):(Marshal.PtrToStringUni(*(args + 0))));
				int arg1 = (int)args[1];
				IntPtr arg2 = (((long)(args[2]))==0) ? IntPtr.Zero : new IntPtr((long)(args[2]));
				int arg3 = (int)args[3];
				IntPtr arg4 = (((long)(args[4]))==0) ? IntPtr.Zero : new IntPtr((long)(args[4]));
				int arg5 = (int)args[5];
				int[] arg6 = {(int)args[6]};
				IntPtr[] arg7 = new IntPtr[] { args[7]};
				int[] arg8 = {(int)args[8]};
				client.component._gFc(arg0, arg1, arg2, arg3, arg4, arg5, arg6, arg7, arg8);
				args[6] = (IntPtr)arg6[0];
				args[7] = arg7[0];
				args[8] = (IntPtr)arg8[0];
				break;
			}
			// Slot 0 itself points to a 64-bit value here, not to a string. All three 64-bit
			// values are read, may change in _sqA, and are written back through the same pointers.
			case 19: {
				long[] arg0 = {Marshal.ReadInt64(*(args + 0))};
				long[] arg1 = {Marshal.ReadInt64(args[1])};
				long[] arg2 = {Marshal.ReadInt64(args[2])};
				int[] arg3 = {(int)args[3]};
				client.component._sqA(arg0, arg1, arg2, arg3);
				Marshal.WriteInt64(*(args + 0), arg0[0]);
				Marshal.WriteInt64(args[1], arg1[0]);
				Marshal.WriteInt64(args[2], arg2[0]);
				args[3] = (IntPtr)arg3[0];
				break;
			}
			// Like the wide event above, but the string is in slot 0 and is not replaceable. Slots
			// 2 to 5 are FILETIMEs and slots 6 to 9 are 64-bit values, all in/out. Two replaceable
			// strings follow in slots 11 and 12.
			case 20: {
				string arg0 = ((IsMono())?(Marshal.PtrToStringAnsi(*(args + 0))):(Marshal.PtrToStringUni(*(args + 0))));
				bool[] arg1 = {(args[1] == IntPtr.Zero) ? false : true};
				DateTime[] arg2 = {DateTime.FromFileTimeUtc(Marshal.ReadInt64(args[2]))};
				DateTime[] arg3 = {DateTime.FromFileTimeUtc(Marshal.ReadInt64(args[3]))};
				DateTime[] arg4 = {DateTime.FromFileTimeUtc(Marshal.ReadInt64(args[4]))};
				DateTime[] arg5 = {DateTime.FromFileTimeUtc(Marshal.ReadInt64(args[5]))};
				long[] arg6 = {Marshal.ReadInt64(args[6])};
				long[] arg7 = {Marshal.ReadInt64(args[7])};
				long[] arg8 = {Marshal.ReadInt64(args[8])};
				long[] arg9 = {Marshal.ReadInt64(args[9])};
				int[] arg10 = {(int)args[10]};
				string[] arg11 = {((IsMono())?(Marshal.PtrToStringAnsi(args[11])):(Marshal.PtrToStringUni(args[11])))};
				string[] arg12 = {((IsMono())?(Marshal.PtrToStringAnsi(args[12])):(Marshal.PtrToStringUni(args[12])))};
				int[] arg13 = {(int)args[13]};
				// After _2IA returns, each output goes back to the slot or pointer it came from,
				// in the same slot order.
				client.component._2IA(arg0, arg1, arg2, arg3, arg4, arg5, arg6, arg7, arg8, arg9, arg10, arg11, arg12, arg13);
				args[1] = (arg1[0]) ? (IntPtr)1 : IntPtr.Zero;
				Marshal.WriteInt64(args[2], ToFileTime(arg2[0]));
				Marshal.WriteInt64(args[3], ToFileTime(arg3[0]));
				Marshal.WriteInt64(args[4], ToFileTime(arg4[0]));
				Marshal.WriteInt64(args[5], ToFileTime(arg5[0]));
				Marshal.WriteInt64(args[6], arg6[0]);
				Marshal.WriteInt64(args[7], arg7[0]);
				Marshal.WriteInt64(args[8], arg8[0]);
				Marshal.WriteInt64(args[9], arg9[0]);
				args[10] = (IntPtr)arg10[0];
				*(lengths + 11) = _EAc(arg11[0], args[11], *(lengths + 11));
				*(lengths + 12) = _EAc(arg12[0], args[12], *(lengths + 12));
				args[13] = (IntPtr)arg13[0];
				break;
			}
			// Slot 0 points to a 64-bit input. Slot 1 holds a string that _kuB may replace, and
			// its length goes back through lengths[1].
			case 21: {
				long arg0 = Marshal.ReadInt64(*(args + 0));
				string[] arg1 = {((IsMono())?(Marshal.PtrToStringAnsi(args[1])):(Marshal.PtrToStringUni(args[1])))};
				int[] arg2 = {(int)args[2]};
				client.component._kuB(arg0, arg1, arg2);
				*(lengths + 1) = _EAc(arg1[0], args[1], *(lengths + 1));
				args[2] = (IntPtr)arg2[0];
				break;
			}
			// Slots 2 and 3 form a pointer-and-int pair. Slot 4 is an in/out int, slot 5 points to
			// a 64-bit input, and slots 6 to 8 are written back.
			case 22: {
				string arg0 = ((IsMono())?(Marshal.PtrToStringAnsi(*(args + 0))):(Marshal.PtrToStringUni(*(args + 0))));
				int arg1 = (int)args[1];
				IntPtr arg2 = (((long)(args[2]))==0) ? IntPtr.Zero : new IntPtr((long)(args[2]));
				int arg3 = (int)args[3];
				int[] arg4 = {(int)args[4]};
				long arg5 = Marshal.ReadInt64(args[5]);
				IntPtr[] arg6 = new IntPtr[] { args[6]};
				IntPtr[] arg7 = new IntPtr[] { args[7]};
				int[] arg8 = {(int)args[8]};
				client.component._SkA(arg0, arg1, arg2, arg3, arg4, arg5, arg6, arg7, arg8);
				args[4] = (IntPtr)arg4[0];
				args[6] = arg6[0];
				args[7] = arg7[0];
				args[8] = (IntPtr)arg8[0];
				break;
			}
			// Slot 1 is a buffer pointer followed by an in/out int in slot 2. This int is written
			// back along with slots 4 to 6.
			case 23: {
				string arg0 = ((IsMono())?(Marshal.PtrToStringAnsi(*(args + 0))):(Marshal.PtrToStringUni(*(args + 0))));
				IntPtr arg1 = (((long)(args[1]))==0) ? IntPtr.Zero : new IntPtr((long)(args[1]));
				int[] arg2 = {(int)args[2]};
				long arg3 = Marshal.ReadInt64(args[3]);
				IntPtr[] arg4 = new IntPtr[] { args[4]};
				IntPtr[] arg5 = new IntPtr[] { args[5]};
				int[] arg6 = {(int)args[6]};
				client.component._yBd(arg0, arg1, arg2, arg3, arg4, arg5, arg6);
				args[2] = (IntPtr)arg2[0];
				args[4] = arg4[0];
				args[5] = arg5[0];
				args[6] = (IntPtr)arg6[0];
				break;
			}
			// Two ints live directly in slots 0 and 1, and both may be changed by _K.
			case 24: {
				int[] arg0 = {(int)args[0]};
				int[] arg1 = {(int)args[1]};
				client.component._K(arg0, arg1);
				*(args + 0) = (IntPtr)arg0[0];
				args[1] = (IntPtr)arg1[0];
				break;
			}
			// The only string in slot 0 that can be replaced. Its new length goes to lengths[0],
			// computed by _EAc from slot 0's pointer.
			case 25: {
				string[] arg0 = {((IsMono())?(Marshal.PtrToStringAnsi(*(args + 0))):(Marshal.PtrToStringUni(*(args + 0))))};
				int[] arg1 = {(int)args[1]};
				client.component._FEc(arg0, arg1);
				*(lengths + 0) = _EAc(arg0[0], *(args + 0), *(lengths + 0));
				args[1] = (IntPtr)arg1[0];
				break;
			}
			// Two pointer-and-int pairs with no string. Only slot 4 is written back after _BQb.
			case 26: {
				IntPtr arg0 = (((long)(args[0]))==0) ? IntPtr.Zero : new IntPtr((long)(args[0]));
				int arg1 = (int)args[1];
				IntPtr arg2 = (((long)(args[2]))==0) ? IntPtr.Zero : new IntPtr((long)(args[2]));
				int arg3 = (int)args[3];
				int[] arg4 = {(int)args[4]};
				client.component._BQb(arg0, arg1, arg2, arg3, arg4);
				args[4] = (IntPtr)arg4[0];
				break;
			}
			// Two 64-bit values are reached through slots 0 and 1 and written back through the
			// same pointers. Slot 2 is an int in/out.
			case 27: {
				long[] arg0 = {Marshal.ReadInt64(*(args + 0))};
				long[] arg1 = {Marshal.ReadInt64(args[1])};
				int[] arg2 = {(int)args[2]};
				client.component._9HC(arg0, arg1, arg2);
				Marshal.WriteInt64(*(args + 0), arg0[0]);
				Marshal.WriteInt64(args[1], arg1[0]);
				args[2] = (IntPtr)arg2[0];
				break;
			}
			// The layout is like case 18 up to slot 5. Here slots 6 and 7 are both ints in/out,
			// and there is no pointer output.
			case 28: {
				string arg0 = ((IsMono())?(Marshal.PtrToStringAnsi(*(args + 0))):(Marshal.PtrToStringUni(*(args + 0))));
				int arg1 = (int)args[1];
				IntPtr arg2 = (((long)(args[2]))==0) ? IntPtr.Zero : new IntPtr((long)(args[2]));
				int arg3 = (int)args[3];
				IntPtr arg4 = (((long)(args[4]))==0) ? IntPtr.Zero : new IntPtr((long)(args[4]));
				int arg5 = (int)args[5];
				int[] arg6 = {(int)args[6]};
				int[] arg7 = {(int)args[7]};
				client.component._7nd(arg0, arg1, arg2, arg3, arg4, arg5, arg6, arg7);
				args[6] = (IntPtr)arg6[0];
				args[7] = (IntPtr)arg7[0];
				break;
			}
			// A string, an in/out bool normalized back to 1 or 0, an in/out pointer and an in/out
			// int.
			case 29: {
				string arg0 = ((IsMono())?(Marshal.PtrToStringAnsi(*(args + 0))):(Marshal.PtrToStringUni(*(args + 0))));
				bool[] arg1 = {(args[1] == IntPtr.Zero) ? false : true};
				IntPtr[] arg2 = new IntPtr[] { args[2]};
				int[] arg3 = {(int)args[3]};
				client.component._M9b(arg0, arg1, arg2, arg3);
				args[1] = (arg1[0]) ? (IntPtr)1 : IntPtr.Zero;
				args[2] = arg2[0];
				args[3] = (IntPtr)arg3[0];
				break;
			}
			// Slots 1 and 2 point to 64-bit inputs and slots 3 and 4 are by-value bools. Slot 5
			// points to another 64-bit input, and slots 6 to 8 are written back.
			case 30: {
				string arg0 = ((IsMono())?(Marshal.PtrToStringAnsi(*(args + 0))):(Marshal.PtrToStringUni(*(args + 0))));
				long arg1 = Marshal.ReadInt64(args[1]);
				long arg2 = Marshal.ReadInt64(args[2]);
				bool arg3 = (args[3] == IntPtr.Zero) ? false : true;
				bool arg4 = (args[4] == IntPtr.Zero) ? false : true;
				long arg5 = Marshal.ReadInt64(args[5]);
				IntPtr[] arg6 = new IntPtr[] { args[6]};
				IntPtr[] arg7 = new IntPtr[] { args[7]};
				int[] arg8 = {(int)args[8]};
				client.component._qjd(arg0, arg1, arg2, arg3, arg4, arg5, arg6, arg7, arg8);
				args[6] = arg6[0];
				args[7] = arg7[0];
				args[8] = (IntPtr)arg8[0];
				break;
			}
			// A single in/out int in slot 0, the same shape as cases 12, 49 and 50.
			case 31: {
				int[] arg0 = {(int)(*(args + 0))};
				client.component._XpC(arg0);
				*(args + 0) = (IntPtr)arg0[0];
				break;
			}
			// Only the 64-bit value behind slot 4 is written through a pointer. The in/out ints in
			// slots 5, 8 and 9 and the values in slots 11 to 13 are stored back into the slots
			// themselves.
			case 32: {
				string arg0 = ((IsMono())?(Marshal.PtrToStringAnsi(*(args + 0))):(Marshal.PtrToStringUni(*(args + 0))));
				int arg1 = (int)args[1];
				long arg2 = Marshal.ReadInt64(args[2]);
				long arg3 = Marshal.ReadInt64(args[3]);
				long[] arg4 = {Marshal.ReadInt64(args[4])};
				int[] arg5 = {(int)args[5]};
				IntPtr arg6 = (((long)(args[6]))==0) ? IntPtr.Zero : new IntPtr((long)(args[6]));
				long arg7 = Marshal.ReadInt64(args[7]);
				int[] arg8 = {(int)args[8]};
				int[] arg9 = {(int)args[9]};
				long arg10 = Marshal.ReadInt64(args[10]);
				IntPtr[] arg11 = new IntPtr[] { args[11]};
				IntPtr[] arg12 = new IntPtr[] { args[12]};
				int[] arg13 = {(int)args[13]};
				client.component._tTA(arg0, arg1, arg2, arg3, arg4, arg5, arg6, arg7, arg8, arg9, arg10, arg11, arg12, arg13);
				Marshal.WriteInt64(args[4], arg4[0]);
				args[5] = (IntPtr)arg5[0];
				args[8] = (IntPtr)arg8[0];
				args[9] = (IntPtr)arg9[0];
				args[11] = arg11[0];
				args[12] = arg12[0];
				args[13] = (IntPtr)arg13[0];
				break;
			}
			// Like the previous case, but every slot from 5 on shifts, and the in/out values are
			// the pointer behind slot 4 plus slots 8 and 10 to 12.
			case 33: {
				string arg0 = ((IsMono())?(Marshal.PtrToStringAnsi(*(args + 0))):(Marshal.PtrToStringUni(*(args + 0))));
				long arg1 = Marshal.ReadInt64(args[1]);
				long arg2 = Marshal.ReadInt64(args[2]);
				long arg3 = Marshal.ReadInt64(args[3]);
				long[] arg4 = {Marshal.ReadInt64(args[4])};
				int arg5 = (int)args[5];
				IntPtr arg6 = (((long)(args[6]))==0) ? IntPtr.Zero : new IntPtr((long)(args[6]));
				long arg7 = Marshal.ReadInt64(args[7]);
				int[] arg8 = {(int)args[8]};
				long arg9 = Marshal.ReadInt64(args[9]);
				IntPtr[] arg10 = new IntPtr[] { args[10]};
				IntPtr[] arg11 = new IntPtr[] { args[11]};
				int[] arg12 = {(int)args[12]};
				client.component._T1c(arg0, arg1, arg2, arg3, arg4, arg5, arg6, arg7, arg8, arg9, arg10, arg11, arg12);
				Marshal.WriteInt64(args[4], arg4[0]);
				args[8] = (IntPtr)arg8[0];
				args[10] = arg10[0];
				args[11] = arg11[0];
				args[12] = (IntPtr)arg12[0];
				break;
			}
			// The layout is identical to case 8, dispatching to _66C.
			case 34: {
				string arg0 = ((IsMono())?(Marshal.PtrToStringAnsi(*(args + 0))):(Marshal.PtrToStringUni(*(args + 0))));
				int arg1 = (int)args[1];
				int arg2 = (int)args[2];
				int arg3 = (int)args[3];
				int arg4 = (int)args[4];
				int arg5 = (int)args[5];
				long arg6 = Marshal.ReadInt64(args[6]);
				long arg7 = Marshal.ReadInt64(args[7]);
				IntPtr[] arg8 = new IntPtr[] { args[8]};
				IntPtr[] arg9 = new IntPtr[] { args[9]};
				int[] arg10 = {(int)args[10]};
				client.component._66C(arg0, arg1, arg2, arg3, arg4, arg5, arg6, arg7, arg8, arg9, arg10);
				args[8] = arg8[0];
				args[9] = arg9[0];
				args[10] = (IntPtr)arg10[0];
				break;
			}
			// Slot 0 is a buffer pointer and slots 1 and 2 are ints. Slot 3 is an in/out bool and
			// slots 4 to 6 are in/out 64-bit values. Slots 7 and 8 are another pointer-and-int
			// pair, and slots 9 and 10 are written back.
			case 35: {
				IntPtr arg0 = (((long)(args[0]))==0) ? IntPtr.Zero : new IntPtr((long)(args[0]));
				int arg1 = (int)args[1];
				int arg2 = (int)args[2];
				bool[] arg3 = {(args[3] == IntPtr.Zero) ? false : true};
				long[] arg4 = {Marshal.ReadInt64(args[4])};
				long[] arg5 = {Marshal.ReadInt64(args[5])};
				long[] arg6 = {Marshal.ReadInt64(args[6])};
				IntPtr arg7 = (((long)(args[7]))==0) ? IntPtr.Zero : new IntPtr((long)(args[7]));
				int arg8 = (int)args[8];
				IntPtr[] arg9 = new IntPtr[] { args[9]};
				int[] arg10 = {(int)args[10]};
				client.component._WfA(arg0, arg1, arg2, arg3, arg4, arg5, arg6, arg7, arg8, arg9, arg10);
				args[3] = (arg3[0]) ? (IntPtr)1 : IntPtr.Zero;
				Marshal.WriteInt64(args[4], arg4[0]);
				Marshal.WriteInt64(args[5], arg5[0]);
				Marshal.WriteInt64(args[6], arg6[0]);
				args[9] = arg9[0];
				args[10] = (IntPtr)arg10[0];
				break;
			}
			// Slot 2 is a buffer pointer between two 64-bit inputs. Slot 4 is the one 64-bit value
			// written back through its pointer.
			case 36: {
				string arg0 = ((IsMono())?(Marshal.PtrToStringAnsi(*(args + 0))):(Marshal.PtrToStringUni(*(args + 0))));
				long arg1 = Marshal.ReadInt64(args[1]);
				IntPtr arg2 = (((long)(args[2]))==0) ? IntPtr.Zero : new IntPtr((long)(args[2]));
				long arg3 = Marshal.ReadInt64(args[3]);
				long[] arg4 = {Marshal.ReadInt64(args[4])};
				long arg5 = Marshal.ReadInt64(args[5]);
				IntPtr[] arg6 = new IntPtr[] { args[6]};
				IntPtr[] arg7 = new IntPtr[] { args[7]};
				int[] arg8 = {(int)args[8]};
				client.component._PQB(arg0, arg1, arg2, arg3, arg4, arg5, arg6, arg7, arg8);
				Marshal.WriteInt64(args[4], arg4[0]);
				args[6] = arg6[0];
				args[7] = arg7[0];
				args[8] = (IntPtr)arg8[0];
				break;
			}
			// Two strings in slots 0 and 1, then one pointer-sized and one int in/out value.
			case 37: {
				string arg0 = ((IsMono())?(Marshal.PtrToStringAnsi(*(args + 0))):(Marshal.PtrToStringUni(*(args + 0))));
				string arg1 = ((IsMono())?(Marshal.PtrToStringAnsi(*(args + 1))):(Marshal.PtrToStringUni(*(args + 1))));
				IntPtr[] arg2 = new IntPtr[] { args[2]};
				int[] arg3 = {(int)args[3]};
				client.component._E9(arg0, arg1, arg2, arg3);
				args[2] = arg2[0];
				args[3] = (IntPtr)arg3[0];
				break;
			}
			// Two 64-bit inputs behind slots 1 and 2, with slots 3 to 5 written back.
			case 38: {
				string arg0 = ((IsMono())?(Marshal.PtrToStringAnsi(*(args + 0))):(Marshal.PtrToStringUni(*(args + 0))));
				long arg1 = Marshal.ReadInt64(args[1]);
				long arg2 = Marshal.ReadInt64(args[2]);
				IntPtr[] arg3 = new IntPtr[] { args[3]};
				IntPtr[] arg4 = new IntPtr[] { args[4]};
				int[] arg5 = {(int)args[5]};
				client.component._SLA(arg0, arg1, arg2, arg3, arg4, arg5);
				args[3] = arg3[0];
				args[4] = arg4[0];
				args[5] = (IntPtr)arg5[0];
				break;
			}
			// Three 64-bit inputs reached through slots 0 to 2. Only the int in slot 3 can change.
			case 39: {
				long arg0 = Marshal.ReadInt64(*(args + 0));
				long arg1 = Marshal.ReadInt64(args[1]);
				long arg2 = Marshal.ReadInt64(args[2]);
				int[] arg3 = {(int)args[3]};
				client.component._fE(arg0, arg1, arg2, arg3);
				args[3] = (IntPtr)arg3[0];
				break;
			}
			// The four FILETIMEs are input only here. Unlike the in/out FILETIMEs of cases 13 and
			// 20, they are never written back.
			case 40: {
				string arg0 = ((IsMono())?(Marshal.PtrToStringAnsi(*(args + 0))):(Marshal.PtrToStringUni(*(args + 0))));
				DateTime arg1 = DateTime.FromFileTimeUtc(Marshal.ReadInt64(args[1]));
				DateTime arg2 = DateTime.FromFileTimeUtc(Marshal.ReadInt64(args[2]));
				DateTime arg3 = DateTime.FromFileTimeUtc(Marshal.ReadInt64(args[3]));
				DateTime arg4 = DateTime.FromFileTimeUtc(Marshal.ReadInt64(args[4]));
				int arg5 = (int)args[5];
				long arg6 = Marshal.ReadInt64(args[6]);
				IntPtr[] arg7 = new IntPtr[] { args[7]};
				IntPtr[] arg8 = new IntPtr[] { args[8]};
				int[] arg9 = {(int)args[9]};
				client.component._d6A(arg0, arg1, arg2, arg3, arg4, arg5, arg6, arg7, arg8, arg9);
				args[7] = arg7[0];
				args[8] = arg8[0];
				args[9] = (IntPtr)arg9[0];
				break;
			}
			// A pointer-and-int pair in slots 2 and 3, followed by a 64-bit input and three in/out
			// slots.
			case 41: {
				string arg0 = ((IsMono())?(Marshal.PtrToStringAnsi(*(args + 0))):(Marshal.PtrToStringUni(*(args + 0))));
				int arg1 = (int)args[1];
				IntPtr arg2 = (((long)(args[2]))==0) ? IntPtr.Zero : new IntPtr((long)(args[2]));
				int arg3 = (int)args[3];
				long arg4 = Marshal.ReadInt64(args[4]);
				IntPtr[] arg5 = new IntPtr[] { args[5]};
				IntPtr[] arg6 = new IntPtr[] { args[6]};
				int[] arg7 = {(int)args[7]};
				client.component._1Fc(arg0, arg1, arg2, arg3, arg4, arg5, arg6, arg7);
				args[5] = arg5[0];
				args[6] = arg6[0];
				args[7] = (IntPtr)arg7[0];
				break;
			}
			// The same layout as cases 38 and 45.
			case 42: {
				string arg0 = ((IsMono())?(Marshal.PtrToStringAnsi(*(args + 0))):(Marshal.PtrToStringUni(*(args + 0))));
				long arg1 = Marshal.ReadInt64(args[1]);
				long arg2 = Marshal.ReadInt64(args[2]);
				IntPtr[] arg3 = new IntPtr[] { args[3]};
				IntPtr[] arg4 = new IntPtr[] { args[4]};
				int[] arg5 = {(int)args[5]};
				client.component._bGc(arg0, arg1, arg2, arg3, arg4, arg5);
				args[3] = arg3[0];
				args[4] = arg4[0];
				args[5] = (IntPtr)arg5[0];
				break;
			}
			// Slot 2 is a by-value bool, slot 3 an in/out bool, and slots 4 to 6 64-bit inputs.
			// Slots 7 and 8 are written back after _3lb.
			case 43: {
				IntPtr arg0 = (((long)(args[0]))==0) ? IntPtr.Zero : new IntPtr((long)(args[0]));
				int arg1 = (int)args[1];
				bool arg2 = (args[2] == IntPtr.Zero) ? false : true;
				bool[] arg3 = {(args[3] == IntPtr.Zero) ? false : true};
				long arg4 = Marshal.ReadInt64(args[4]);
				long arg5 = Marshal.ReadInt64(args[5]);
				long arg6 = Marshal.ReadInt64(args[6]);
				IntPtr[] arg7 = new IntPtr[] { args[7]};
				int[] arg8 = {(int)args[8]};
				client.component._3lb(arg0, arg1, arg2, arg3, arg4, arg5, arg6, arg7, arg8);
				args[3] = (arg3[0]) ? (IntPtr)1 : IntPtr.Zero;
				args[7] = arg7[0];
				args[8] = (IntPtr)arg8[0];
				break;
			}
			// The same layout as case 41, except slot 1 points to a 64-bit value instead of
			// holding an int.
			case 44: {
				string arg0 = ((IsMono())?(Marshal.PtrToStringAnsi(*(args + 0))):(Marshal.PtrToStringUni(*(args + 0))));
				long arg1 = Marshal.ReadInt64(args[1]);
				IntPtr arg2 = (((long)(args[2]))==0) ? IntPtr.Zero : new IntPtr((long)(args[2]));
				int arg3 = (int)args[3];
				long arg4 = Marshal.ReadInt64(args[4]);
				IntPtr[] arg5 = new IntPtr[] { args[5]};
				IntPtr[] arg6 = new IntPtr[] { args[6]};
				int[] arg7 = {(int)args[7]};
				client.component._7Hb(arg0, arg1, arg2, arg3, arg4, arg5, arg6, arg7);
				args[5] = arg5[0];
				args[6] = arg6[0];
				args[7] = (IntPtr)arg7[0];
				break;
			}
			// A string, two 64-bit inputs and three in/out slots, as in cases 38 and 42.
			case 45: {
				string arg0 = ((IsMono())?(Marshal.PtrToStringAnsi(*(args + 0))):(Marshal.PtrToStringUni(*(args + 0))));
				long arg1 = Marshal.ReadInt64(args[1]);
				long arg2 = Marshal.ReadInt64(args[2]);
				IntPtr[] arg3 = new IntPtr[] { args[3]};
				IntPtr[] arg4 = new IntPtr[] { args[4]};
				int[] arg5 = {(int)args[5]};
				client.component._YUb(arg0, arg1, arg2, arg3, arg4, arg5);
				args[3] = arg3[0];
				args[4] = arg4[0];
				args[5] = (IntPtr)arg5[0];
				break;
			}
			// A string and one int in/out.
			case 46: {
				string arg0 = ((IsMono())?(Marshal.PtrToStringAnsi(*(args + 0))):(Marshal.PtrToStringUni(*(args + 0))));
				int[] arg1 = {(int)args[1]};
				client.component._Aed(arg0, arg1);
				args[1] = (IntPtr)arg1[0];
				break;
			}
			// The same shape as case 26, dispatching to _pR.
			case 47: {
				IntPtr arg0 = (((long)(args[0]))==0) ? IntPtr.Zero : new IntPtr((long)(args[0]));
				int arg1 = (int)args[1];
				IntPtr arg2 = (((long)(args[2]))==0) ? IntPtr.Zero : new IntPtr((long)(args[2]));
				int arg3 = (int)args[3];
				int[] arg4 = {(int)args[4]};
				client.component._pR(arg0, arg1, arg2, arg3, arg4);
				args[4] = (IntPtr)arg4[0];
				break;
			}
			// Three 64-bit inputs behind slots 1 to 3 and three in/out slots.
			case 48: {
				string arg0 = ((IsMono())?(Marshal.PtrToStringAnsi(*(args + 0))):(Marshal.PtrToStringUni(*(args + 0))));
				long arg1 = Marshal.ReadInt64(args[1]);
				long arg2 = Marshal.ReadInt64(args[2]);
				long arg3 = Marshal.ReadInt64(args[3]);
				IntPtr[] arg4 = new IntPtr[] { args[4]};
				IntPtr[] arg5 = new IntPtr[] { args[5]};
				int[] arg6 = {(int)args[6]};
				client.component._stc(arg0, arg1, arg2, arg3, arg4, arg5, arg6);
				args[4] = arg4[0];
				args[5] = arg5[0];
				args[6] = (IntPtr)arg6[0];
				break;
			}
			// A single in/out int in slot 0.
			case 49: {
				int[] arg0 = {(int)(*(args + 0))};
				client.component._mid(arg0);
				*(args + 0) = (IntPtr)arg0[0];
				break;
			}
			// A single in/out int in slot 0, dispatched to _gIC.
			case 50: {
				int[] arg0 = {(int)(*(args + 0))};
				client.component._gIC(arg0);
				*(args + 0) = (IntPtr)arg0[0];
				break;
			}
			// This event carries no arguments, and nothing is read from or written to the slots.
			case 51: {
				client.component._p0B();
				break;
			}
			// The same layout as case 36, dispatching to _VcA.
			case 52: {
				string arg0 = ((IsMono())?(Marshal.PtrToStringAnsi(*(args + 0))):(Marshal.PtrToStringUni(*(args + 0))));
				long arg1 = Marshal.ReadInt64(args[1]);
				IntPtr arg2 = (((long)(args[2]))==0) ? IntPtr.Zero : new IntPtr((long)(args[2]));
				long arg3 = Marshal.ReadInt64(args[3]);
				long[] arg4 = {Marshal.ReadInt64(args[4])};
				long arg5 = Marshal.ReadInt64(args[5]);
				IntPtr[] arg6 = new IntPtr[] { args[6]};
				IntPtr[] arg7 = new IntPtr[] { args[7]};
				int[] arg8 = {(int)args[8]};
				client.component._VcA(arg0, arg1, arg2, arg3, arg4, arg5, arg6, arg7, arg8);
				Marshal.WriteInt64(args[4], arg4[0]);
				args[6] = arg6[0];
				args[7] = arg7[0];
				args[8] = (IntPtr)arg8[0];
				break;
			}
			// This id is accepted but does nothing. Ids that no case matches fall through the
			// switch the same way, and both return the current event error code.
			case 505: {
				break;
			}
			}
			// Pairs with BeginThreadAffinity above once the dispatch completes.
			Thread.EndThreadAffinity();
			// Whatever error the component recorded with SetEventError during the call becomes the
			// callback's return value to native code. Zero means success.
			return client.ReadEventErrorCode(client.handle);
		}

		/// <summary>
		/// Reads the code page from property 2010 and returns the BodyName of the matching
		/// encoding. Returns null when the handle is released or when any step throws, for example
		/// an unsupported code page.
		/// </summary>
		internal string GetCodePage() {
			if (handle == IntPtr.Zero) { return null; }

			try {
				int codePage = GetInt(handle, 2010, 0, 0, null);

				// On Mono a code page of 0 is replaced by 28591 before lookup. Elsewhere 0 is
				// passed to Encoding.GetEncoding unchanged.
				if (codePage == 0 && IsMono()) {
					codePage = 28591;
				}

				return Encoding.GetEncoding(codePage).BodyName;
			} catch {}

			return null;
		}
		/// <summary>
		/// Property 2011 is always read through the ANSI getter, even on non-Mono platforms.
		/// Returns null, not an empty string, when the handle has been released.
		/// </summary>
		internal string GetFileName() {
			if (handle == IntPtr.Zero) { return null; }

			IntPtr value = GetString(handle, 2011,0,0,null);
			// The getter's return carries the value, so failure must be read from the last-error
			// slot right after the call.
			int error = GetLastErrorCode(handle);
			if (error != 0) {
				throw new CacheFormatException(error, ReadLastError(handle));
			}
			return Marshal.PtrToStringAnsi(value);
		}

		/// <summary>
		/// Sets property 2011 through the ANSI setter. A nonzero return becomes a
		/// CacheFormatException carrying the native message.
		/// </summary>
		internal void SetFileName(string value) {
			if (handle == IntPtr.Zero) { return; }

			int error = SetString(handle, 2011,0, value, 0);
			if (error != 0) {
				throw new CacheFormatException(error, ReadLastError(handle));
			}
		}

		/// <summary>
		/// Reads property 1 with index 0. Returns 0 after release and throws when the native
		/// last-error code is nonzero.
		/// </summary>
		internal int GetFileCount() {
			if (handle == IntPtr.Zero) { return 0; }

			int value = GetInt(handle, 1,0,0,null);
			int error = GetLastErrorCode(handle);
			if (error != 0) {
				throw new CacheFormatException(error, ReadLastError(handle));
			}
			return value;
		}

		/// <summary>
		/// Writes property 1. Like every setter here, it does nothing once the handle is zero.
		/// </summary>
		internal void SetFileCount(int value) {
			if (handle == IntPtr.Zero) { return; }

			int error = SetInt(handle, 1,0, value, 0);
			if (error != 0) {
				throw new CacheFormatException(error, ReadLastError(handle));
			}
		}

		/// <summary>
		/// Property 2 is indexed: the index goes in the third native argument, whereas non-indexed
		/// properties pass 0 there.
		/// </summary>
		internal int GetProperty2(int index) {
			if (handle == IntPtr.Zero) { return 0; }

			int value = GetInt(handle, 2,index,0,null);
			int error = GetLastErrorCode(handle);
			if (error != 0) {
				throw new CacheFormatException(error, ReadLastError(handle));
			}
			return value;
		}

		/// <summary>
		/// Writes one indexed element of property 2. Any range check on the index happens in native
		/// code, and a rejection comes back as a nonzero code.
		/// </summary>
		internal void SetProperty2(int index, int value) {
			if (handle == IntPtr.Zero) { return; }

			int error = SetInt(handle, 2,index, value, 0);
			if (error != 0) {
				throw new CacheFormatException(error, ReadLastError(handle));
			}
		}

		/// <summary>
		/// Indexed bool property 3. Returns false after release.
		/// </summary>
		internal bool GetProperty3(int index) {
			if (handle == IntPtr.Zero) { return false; }

			bool value = GetBool(handle, 3,index,0,null);
			int error = GetLastErrorCode(handle);
			if (error != 0) {
				throw new CacheFormatException(error, ReadLastError(handle));
			}
			return value;
		}

		/// <summary>
		/// Writes one element of bool property 3.
		/// </summary>
		internal void SetProperty3(int index, bool value) {
			if (handle == IntPtr.Zero) { return; }

			int error = SetBool(handle, 3,index, value, 0);
			if (error != 0) {
				throw new CacheFormatException(error, ReadLastError(handle));
			}
		}

		/// <summary>
		/// Indexed int property 4.
		/// </summary>
		internal int GetProperty4(int index) {
			if (handle == IntPtr.Zero) { return 0; }

			int value = GetInt(handle, 4,index,0,null);
			int error = GetLastErrorCode(handle);
			if (error != 0) {
				throw new CacheFormatException(error, ReadLastError(handle));
			}
			return value;
		}

		/// <summary>
		/// Writes one element of property 4.
		/// </summary>
		internal void SetProperty4(int index, int value) {
			if (handle == IntPtr.Zero) { return; }

			int error = SetInt(handle, 4,index, value, 0);
			if (error != 0) {
				throw new CacheFormatException(error, ReadLastError(handle));
			}
		}

		/// <summary>
		/// Indexed string property 5. On Mono the ANSI id 5 is used, and elsewhere the wide id
		/// 10005, the same id plus 10000. The decoding below must match that choice. Returns an
		/// empty string after release.
		/// </summary>
		internal string GetFileNameAt(int index) {
			if (handle == IntPtr.Zero) { return ""; }

			IntPtr value = (IsMono())?GetString(handle, 5,index,0,null):GetStringW(handle, 10005,index,0,null);
			int error = GetLastErrorCode(handle);
			if (error != 0) {
				throw new CacheFormatException(error, ReadLastError(handle));
			}
			return (((!IsMono()))?(Marshal.PtrToStringUni(value)):(Marshal.PtrToStringAnsi(value)));
		}

		/// <summary>
		/// Writes element index of property 5 using the same ANSI or wide split as the getter.
		/// </summary>
		internal void SetFileNameAt(int index, string value) {
			if (handle == IntPtr.Zero) { return; }

			int error = (IsMono())?SetString(handle, 5,index, value, 0):SetStringW(handle, 10005,index, value, 0);
			if (error != 0) {
				throw new CacheFormatException(error, ReadLastError(handle));
			}
		}

		/// <summary>
		/// Non-indexed int property 6.
		/// </summary>
		internal int GetProperty6() {
			if (handle == IntPtr.Zero) { return 0; }

			int value = GetInt(handle, 6,0,0,null);
			int error = GetLastErrorCode(handle);
			if (error != 0) {
				throw new CacheFormatException(error, ReadLastError(handle));
			}
			return value;
		}

		/// <summary>
		/// Writes property 6.
		/// </summary>
		internal void SetProperty6(int value) {
			if (handle == IntPtr.Zero) { return; }

			int error = SetInt(handle, 6,0, value, 0);
			if (error != 0) {
				throw new CacheFormatException(error, ReadLastError(handle));
			}
		}

		/// <summary>
		/// Indexed int property 7.
		/// </summary>
		internal int GetProperty7(int index) {
			if (handle == IntPtr.Zero) { return 0; }

			int value = GetInt(handle, 7,index,0,null);
			int error = GetLastErrorCode(handle);
			if (error != 0) {
				throw new CacheFormatException(error, ReadLastError(handle));
			}
			return value;
		}

		/// <summary>
		/// Writes one element of property 7.
		/// </summary>
		internal void SetProperty7(int index, int value) {
			if (handle == IntPtr.Zero) { return; }

			int error = SetInt(handle, 7,index, value, 0);
			if (error != 0) {
				throw new CacheFormatException(error, ReadLastError(handle));
			}
		}

		/// <summary>
		/// Indexed bool property 8.
		/// </summary>
		internal bool GetProperty8(int index) {
			if (handle == IntPtr.Zero) { return false; }

			bool value = GetBool(handle, 8,index,0,null);
			int error = GetLastErrorCode(handle);
			if (error != 0) {
				throw new CacheFormatException(error, ReadLastError(handle));
			}
			return value;
		}

		/// <summary>
		/// Writes one element of property 8.
		/// </summary>
		internal void SetProperty8(int index, bool value) {
			if (handle == IntPtr.Zero) { return; }

			int error = SetBool(handle, 8,index, value, 0);
			if (error != 0) {
				throw new CacheFormatException(error, ReadLastError(handle));
			}
		}

		/// <summary>
		/// Indexed int property 9.
		/// </summary>
		internal int GetProperty9(int index) {
			if (handle == IntPtr.Zero) { return 0; }

			int value = GetInt(handle, 9,index,0,null);
			int error = GetLastErrorCode(handle);
			if (error != 0) {
				throw new CacheFormatException(error, ReadLastError(handle));
			}
			return value;
		}

		/// <summary>
		/// Writes one element of property 9.
		/// </summary>
		internal void SetProperty9(int index, int value) {
			if (handle == IntPtr.Zero) { return; }

			int error = SetInt(handle, 9,index, value, 0);
			if (error != 0) {
				throw new CacheFormatException(error, ReadLastError(handle));
			}
		}

		/// <summary>
		/// Indexed string property 10, read through id 10 on Mono and 10010 elsewhere.
		/// </summary>
		internal string GetProperty10(int index) {
			if (handle == IntPtr.Zero) { return ""; }

			IntPtr value = (IsMono())?GetString(handle, 10,index,0,null):GetStringW(handle, 10010,index,0,null);
			int error = GetLastErrorCode(handle);
			if (error != 0) {
				throw new CacheFormatException(error, ReadLastError(handle));
			}
			return (((!IsMono()))?(Marshal.PtrToStringUni(value)):(Marshal.PtrToStringAnsi(value)));
		}

		/// <summary>
		/// Writes one element of property 10 using the same id split.
		/// </summary>
		internal void SetProperty10(int index, string value) {
			if (handle == IntPtr.Zero) { return; }

			int error = (IsMono())?SetString(handle, 10,index, value, 0):SetStringW(handle, 10010,index, value, 0);
			if (error != 0) {
				throw new CacheFormatException(error, ReadLastError(handle));
			}
		}

		/// <summary>
		/// Non-indexed bool property 11.
		/// </summary>
		internal bool GetProperty11() {
			if (handle == IntPtr.Zero) { return false; }

			bool value = GetBool(handle, 11,0,0,null);
			int error = GetLastErrorCode(handle);
			if (error != 0) {
				throw new CacheFormatException(error, ReadLastError(handle));
			}
			return value;
		}

		/// <summary>
		/// Writes property 11.
		/// </summary>
		internal void SetProperty11(bool value) {
			if (handle == IntPtr.Zero) { return; }

			int error = SetBool(handle, 11,0, value, 0);
			if (error != 0) {
				throw new CacheFormatException(error, ReadLastError(handle));
			}
		}

		/// <summary>
		/// Uses the enum-typed binding of the same native getter, so the value comes back as a
		/// plain int.
		/// </summary>
		internal int GetProperty12() {
			if (handle == IntPtr.Zero) { return 0; }

			int value = GetEnum(handle, 12,0,0,null);
			int error = GetLastErrorCode(handle);
			if (error != 0) {
				throw new CacheFormatException(error, ReadLastError(handle));
			}
			return value;
		}

		/// <summary>
		/// Writes property 12 through the enum binding.
		/// </summary>
		internal void SetProperty12(int value) {
			if (handle == IntPtr.Zero) { return; }

			int error = SetEnum(handle, 12,0, value, 0);
			if (error != 0) {
				throw new CacheFormatException(error, ReadLastError(handle));
			}
		}

		/// <summary>
		/// Non-indexed string property 13, read through id 13 on Mono and 10013 elsewhere.
		/// </summary>
		internal string GetProperty13() {
			if (handle == IntPtr.Zero) { return ""; }

			IntPtr value = (IsMono())?GetString(handle, 13,0,0,null):GetStringW(handle, 10013,0,0,null);
			int error = GetLastErrorCode(handle);
			if (error != 0) {
				throw new CacheFormatException(error, ReadLastError(handle));
			}
			return (((!IsMono()))?(Marshal.PtrToStringUni(value)):(Marshal.PtrToStringAnsi(value)));
		}

		/// <summary>
		/// Writes property 13 using the same id split.
		/// </summary>
		internal void SetProperty13(string value) {
			if (handle == IntPtr.Zero) { return; }

			int error = (IsMono())?SetString(handle, 13,0, value, 0):SetStringW(handle, 10013,0, value, 0);
			if (error != 0) {
				throw new CacheFormatException(error, ReadLastError(handle));
			}
		}


		/// <summary>
		/// Bool property 14.
		/// </summary>
		internal bool GetProperty14() {
			if (handle == IntPtr.Zero) { return false; }

			bool value = GetBool(handle, 14,0,0,null);
			int error = GetLastErrorCode(handle);
			if (error != 0) {
				throw new CacheFormatException(error, ReadLastError(handle));
			}
			return value;
		}

		/// <summary>
		/// Writes property 14.
		/// </summary>
		internal void SetProperty14(bool value) {
			if (handle == IntPtr.Zero) { return; }

			int error = SetBool(handle, 14,0, value, 0);
			if (error != 0) {
				throw new CacheFormatException(error, ReadLastError(handle));
			}
		}

		/// <summary>
		/// Bool property 15.
		/// </summary>
		internal bool GetProperty15() {
			if (handle == IntPtr.Zero) { return false; }

			bool value = GetBool(handle, 15,0,0,null);
			int error = GetLastErrorCode(handle);
			if (error != 0) {
				throw new CacheFormatException(error, ReadLastError(handle));
			}
			return value;
		}

		/// <summary>
		/// Writes property 15.
		/// </summary>
		internal void SetProperty15(bool value) {
			if (handle == IntPtr.Zero) { return; }

			int error = SetBool(handle, 15,0, value, 0);
			if (error != 0) {
				throw new CacheFormatException(error, ReadLastError(handle));
			}
		}

		/// <summary>
		/// Int property 16.
		/// </summary>
		internal int GetProperty16() {
			if (handle == IntPtr.Zero) { return 0; }

			int value = GetInt(handle, 16,0,0,null);
			int error = GetLastErrorCode(handle);
			if (error != 0) {
				throw new CacheFormatException(error, ReadLastError(handle));
			}
			return value;
		}

		/// <summary>
		/// Writes property 16.
		/// </summary>
		internal void SetProperty16(int value) {
			if (handle == IntPtr.Zero) { return; }

			int error = SetInt(handle, 16,0, value, 0);
			if (error != 0) {
				throw new CacheFormatException(error, ReadLastError(handle));
			}
		}

		/// <summary>
		/// Int property 17.
		/// </summary>
		internal int GetProperty17() {
			if (handle == IntPtr.Zero) { return 0; }

			int value = GetInt(handle, 17,0,0,null);
			int error = GetLastErrorCode(handle);
			if (error != 0) {
				throw new CacheFormatException(error, ReadLastError(handle));
			}
			return value;
		}

		/// <summary>
		/// Writes property 17.
		/// </summary>
		internal void SetProperty17(int value) {
			if (handle == IntPtr.Zero) { return; }

			int error = SetInt(handle, 17,0, value, 0);
			if (error != 0) {
				throw new CacheFormatException(error, ReadLastError(handle));
			}
		}

		/// <summary>
		/// A 64-bit property: the native getter writes into the local through the pointer, and the
		/// local starts at 0. Returns 0 after release.
		/// </summary>
		internal long GetProperty18() {
			if (handle == IntPtr.Zero) { return 0; }

			long value = 0;
			unsafe { GetLong(handle, 18,0,0,&value); }
			int error = GetLastErrorCode(handle);
			if (error != 0) {
				throw new CacheFormatException(error, ReadLastError(handle));
			}
			return value;
		}

		/// <summary>
		/// Passes the 64-bit value by reference to the native setter.
		/// </summary>
		internal void SetProperty18(long value) {
			if (handle == IntPtr.Zero) { return; }

			int error = SetLong(handle, 18,0, ref value, 0);
			if (error != 0) {
				throw new CacheFormatException(error, ReadLastError(handle));
			}
		}

		/// <summary>
		/// Bool property 19.
		/// </summary>
		internal bool GetProperty19() {
			if (handle == IntPtr.Zero) { return false; }

			bool value = GetBool(handle, 19,0,0,null);
			int error = GetLastErrorCode(handle);
			if (error != 0) {
				throw new CacheFormatException(error, ReadLastError(handle));
			}
			return value;
		}

		/// <summary>
		/// Writes property 19.
		/// </summary>
		internal void SetProperty19(bool value) {
			if (handle == IntPtr.Zero) { return; }

			int error = SetBool(handle, 19,0, value, 0);
			if (error != 0) {
				throw new CacheFormatException(error, ReadLastError(handle));
			}
		}

		/// <summary>
		/// Int property 20.
		/// </summary>
		internal int GetProperty20() {
			if (handle == IntPtr.Zero) { return 0; }

			int value = GetInt(handle, 20,0,0,null);
			int error = GetLastErrorCode(handle);
			if (error != 0) {
				throw new CacheFormatException(error, ReadLastError(handle));
			}
			return value;
		}

		/// <summary>
		/// Writes property 20.
		/// </summary>
		internal void SetProperty20(int value) {
			if (handle == IntPtr.Zero) { return; }

			int error = SetInt(handle, 20,0, value, 0);
			if (error != 0) {
				throw new CacheFormatException(error, ReadLastError(handle));
			}
		}

		/// <summary>
		/// Int property 21.
		/// </summary>
		internal int GetProperty21() {
			if (handle == IntPtr.Zero) { return 0; }

			int value = GetInt(handle, 21,0,0,null);
			int error = GetLastErrorCode(handle);
			if (error != 0) {
				throw new CacheFormatException(error, ReadLastError(handle));
			}
			return value;
		}

		/// <summary>
		/// Writes property 21.
		/// </summary>
		internal void SetProperty21(int value) {
			if (handle == IntPtr.Zero) { return; }

			int error = SetInt(handle, 21,0, value, 0);
			if (error != 0) {
				throw new CacheFormatException(error, ReadLastError(handle));
			}
		}

		/// <summary>
		/// Indexed 64-bit property: the index goes in the third argument and the result comes back
		/// through the pointer.
		/// </summary>
		internal long GetProperty22(int index) {
			if (handle == IntPtr.Zero) { return 0; }

			long value = 0;
			unsafe { GetLong(handle, 22,index,0,&value); }
			int error = GetLastErrorCode(handle);
			if (error != 0) {
				throw new CacheFormatException(error, ReadLastError(handle));
			}
			return value;
		}

		/// <summary>
		/// Writes one 64-bit element of property 22 by reference.
		/// </summary>
		internal void SetProperty22(int index, long value) {
			if (handle == IntPtr.Zero) { return; }

			int error = SetLong(handle, 22,index, ref value, 0);
			if (error != 0) {
				throw new CacheFormatException(error, ReadLastError(handle));
			}
		}

		/// <summary>
		/// Indexed int property 23.
		/// </summary>
		internal int GetProperty23(int index) {
			if (handle == IntPtr.Zero) { return 0; }

			int value = GetInt(handle, 23,index,0,null);
			int error = GetLastErrorCode(handle);
			if (error != 0) {
				throw new CacheFormatException(error, ReadLastError(handle));
			}
			return value;
		}

		/// <summary>
		/// Writes one element of property 23.
		/// </summary>
		internal void SetProperty23(int index, int value) {
			if (handle == IntPtr.Zero) { return; }

			int error = SetInt(handle, 23,index, value, 0);
			if (error != 0) {
				throw new CacheFormatException(error, ReadLastError(handle));
			}
		}

		/// <summary>
		/// Indexed string property 24, read through id 24 on Mono and 10024 elsewhere.
		/// </summary>
		internal string GetProperty24(int index) {
			if (handle == IntPtr.Zero) { return ""; }

			IntPtr value = (IsMono())?GetString(handle, 24,index,0,null):GetStringW(handle, 10024,index,0,null);
			int error = GetLastErrorCode(handle);
			if (error != 0) {
				throw new CacheFormatException(error, ReadLastError(handle));
			}
			return (((!IsMono()))?(Marshal.PtrToStringUni(value)):(Marshal.PtrToStringAnsi(value)));
		}

		/// <summary>
		/// Writes one element of property 24 using the same id split.
		/// </summary>
		internal void SetProperty24(int index, string value) {
			if (handle == IntPtr.Zero) { return; }

			int error = (IsMono())?SetString(handle, 24,index, value, 0):SetStringW(handle, 10024,index, value, 0);
			if (error != 0) {
				throw new CacheFormatException(error, ReadLastError(handle));
			}
		}

		/// <summary>
		/// Bool property 25.
		/// </summary>
		internal bool GetProperty25() {
			if (handle == IntPtr.Zero) { return false; }

			bool value = GetBool(handle, 25,0,0,null);
			int error = GetLastErrorCode(handle);
			if (error != 0) {
				throw new CacheFormatException(error, ReadLastError(handle));
			}
			return value;
		}

		/// <summary>
		/// Writes property 25.
		/// </summary>
		internal void SetProperty25(bool value) {
			if (handle == IntPtr.Zero) { return; }

			int error = SetBool(handle, 25,0, value, 0);
			if (error != 0) {
				throw new CacheFormatException(error, ReadLastError(handle));
			}
		}

		/// <summary>
		/// Int property 26.
		/// </summary>
		internal int GetProperty26() {
			if (handle == IntPtr.Zero) { return 0; }

			int value = GetInt(handle, 26,0,0,null);
			int error = GetLastErrorCode(handle);
			if (error != 0) {
				throw new CacheFormatException(error, ReadLastError(handle));
			}
			return value;
		}

		/// <summary>
		/// Writes property 26.
		/// </summary>
		internal void SetProperty26(int value) {
			if (handle == IntPtr.Zero) { return; }

			int error = SetInt(handle, 26,0, value, 0);
			if (error != 0) {
				throw new CacheFormatException(error, ReadLastError(handle));
			}
		}

		/// <summary>
		/// Int property 27.
		/// </summary>
		internal int GetProperty27() {
			if (handle == IntPtr.Zero) { return 0; }

			int value = GetInt(handle, 27,0,0,null);
			int error = GetLastErrorCode(handle);
			if (error != 0) {
				throw new CacheFormatException(error, ReadLastError(handle));
			}
			return value;
		}

		/// <summary>
		/// Writes property 27.
		/// </summary>
		internal void SetProperty27(int value) {
			if (handle == IntPtr.Zero) { return; }

			int error = SetInt(handle, 27,0, value, 0);
			if (error != 0) {
				throw new CacheFormatException(error, ReadLastError(handle));
			}
		}

		/// <summary>
		/// Indexed bool property 28.
		/// </summary>
		internal bool GetProperty28(int index) {
			if (handle == IntPtr.Zero) { return false; }

			bool value = GetBool(handle, 28,index,0,null);
			int error = GetLastErrorCode(handle);
			if (error != 0) {
				throw new CacheFormatException(error, ReadLastError(handle));
			}
			return value;
		}

		/// <summary>
		/// Writes one element of property 28.
		/// </summary>
		internal void SetProperty28(int index, bool value) {
			if (handle == IntPtr.Zero) { return; }

			int error = SetBool(handle, 28,index, value, 0);
			if (error != 0) {
				throw new CacheFormatException(error, ReadLastError(handle));
			}
		}

		/// <summary>
		/// Indexed string property 29, read through id 29 on Mono and 10029 elsewhere.
		/// </summary>
		internal string GetProperty29(int index) {
			if (handle == IntPtr.Zero) { return ""; }

			IntPtr value = (IsMono())?GetString(handle, 29,index,0,null):GetStringW(handle, 10029,index,0,null);
			int error = GetLastErrorCode(handle);
			if (error != 0) {
				throw new CacheFormatException(error, ReadLastError(handle));
			}
			return (((!IsMono()))?(Marshal.PtrToStringUni(value)):(Marshal.PtrToStringAnsi(value)));
		}

		/// <summary>
		/// Writes one element of property 29 using the same id split.
		/// </summary>
		internal void SetProperty29(int index, string value) {
			if (handle == IntPtr.Zero) { return; }

			int error = (IsMono())?SetString(handle, 29,index, value, 0):SetStringW(handle, 10029,index, value, 0);
			if (error != 0) {
				throw new CacheFormatException(error, ReadLastError(handle));
			}
		}

		/// <summary>
		/// Indexed int property 30.
		/// </summary>
		internal int GetProperty30(int index) {
			if (handle == IntPtr.Zero) { return 0; }

			int value = GetInt(handle, 30,index,0,null);
			int error = GetLastErrorCode(handle);
			if (error != 0) {
				throw new CacheFormatException(error, ReadLastError(handle));
			}
			return value;
		}

		/// <summary>
		/// Writes one element of property 30.
		/// </summary>
		internal void SetProperty30(int index, int value) {
			if (handle == IntPtr.Zero) { return; }

			int error = SetInt(handle, 30,index, value, 0);
			if (error != 0) {
				throw new CacheFormatException(error, ReadLastError(handle));
			}
		}

		/// <summary>
		/// Indexed string property 31, read through id 31 on Mono and 10031 elsewhere.
		/// </summary>
		internal string GetProperty31(int index) {
			if (handle == IntPtr.Zero) { return ""; }

			IntPtr value = (IsMono())?GetString(handle, 31,index,0,null):GetStringW(handle, 10031,index,0,null);
			int error = GetLastErrorCode(handle);
			if (error != 0) {
				throw new CacheFormatException(error, ReadLastError(handle));
			}
			return (((!IsMono()))?(Marshal.PtrToStringUni(value)):(Marshal.PtrToStringAnsi(value)));
		}

		/// <summary>
		/// Writes one element of property 31 using the same id split.
		/// </summary>
		internal void SetProperty31(int index, string value) {
			if (handle == IntPtr.Zero) { return; }

			int error = (IsMono())?SetString(handle, 31,index, value, 0):SetStringW(handle, 10031,index, value, 0);
			if (error != 0) {
				throw new CacheFormatException(error, ReadLastError(handle));
			}
		}

		/// <summary>
		/// Int property 32.
		/// </summary>
		internal int GetProperty32() {
			if (handle == IntPtr.Zero) { return 0; }

			int value = GetInt(handle, 32,0,0,null);
			int error = GetLastErrorCode(handle);
			if (error != 0) {
				throw new CacheFormatException(error, ReadLastError(handle));
			}
			return value;
		}

		/// <summary>
		/// Writes property 32.
		/// </summary>
		internal void SetProperty32(int value) {
			if (handle == IntPtr.Zero) { return; }

			int error = SetInt(handle, 32,0, value, 0);
			if (error != 0) {
				throw new CacheFormatException(error, ReadLastError(handle));
			}
		}

		/// <summary>
		/// Int property 33.
		/// </summary>
		internal int GetProperty33() {
			if (handle == IntPtr.Zero) { return 0; }

			int value = GetInt(handle, 33,0,0,null);
			int error = GetLastErrorCode(handle);
			if (error != 0) {
				throw new CacheFormatException(error, ReadLastError(handle));
			}
			return value;
		}

		/// <summary>
		/// Writes property 33.
		/// </summary>
		internal void SetProperty33(int value) {
			if (handle == IntPtr.Zero) { return; }

			int error = SetInt(handle, 33,0, value, 0);
			if (error != 0) {
				throw new CacheFormatException(error, ReadLastError(handle));
			}
		}

		/// <summary>
		/// Bool property 34.
		/// </summary>
		internal bool GetProperty34() {
			if (handle == IntPtr.Zero) { return false; }

			bool value = GetBool(handle, 34,0,0,null);
			int error = GetLastErrorCode(handle);
			if (error != 0) {
				throw new CacheFormatException(error, ReadLastError(handle));
			}
			return value;
		}

		/// <summary>
		/// Writes property 34.
		/// </summary>
		internal void SetProperty34(bool value) {
			if (handle == IntPtr.Zero) { return; }

			int error = SetBool(handle, 34,0, value, 0);
			if (error != 0) {
				throw new CacheFormatException(error, ReadLastError(handle));
			}
		}

		/// <summary>
		/// Bool property 35.
		/// </summary>
		internal bool GetProperty35() {
			if (handle == IntPtr.Zero) { return false; }

			bool value = GetBool(handle, 35,0,0,null);
			int error = GetLastErrorCode(handle);
			if (error != 0) {
				throw new CacheFormatException(error, ReadLastError(handle));
			}
			return value;
		}

		/// <summary>
		/// Writes property 35.
		/// </summary>
		internal void SetProperty35(bool value) {
			if (handle == IntPtr.Zero) { return; }

			int error = SetBool(handle, 35,0, value, 0);
			if (error != 0) {
				throw new CacheFormatException(error, ReadLastError(handle));
			}
		}

		/// <summary>
		/// Bool property 36.
		/// </summary>
		internal bool GetProperty36() {
			if (handle == IntPtr.Zero) { return false; }

			bool value = GetBool(handle, 36,0,0,null);
			int error = GetLastErrorCode(handle);
			if (error != 0) {
				throw new CacheFormatException(error, ReadLastError(handle));
			}
			return value;
		}

		/// <summary>
		/// Writes property 36.
		/// </summary>
		internal void SetProperty36(bool value) {
			if (handle == IntPtr.Zero) { return; }

			int error = SetBool(handle, 36,0, value, 0);
			if (error != 0) {
				throw new CacheFormatException(error, ReadLastError(handle));
			}
		}

		/// <summary>
		/// Int property 37.
		/// </summary>
		internal int GetProperty37() {
			if (handle == IntPtr.Zero) { return 0; }

			int value = GetInt(handle, 37,0,0,null);
			int error = GetLastErrorCode(handle);
			if (error != 0) {
				throw new CacheFormatException(error, ReadLastError(handle));
			}
			return value;
		}

		/// <summary>
		/// Writes property 37.
		/// </summary>
		internal void SetProperty37(int value) {
			if (handle == IntPtr.Zero) { return; }

			int error = SetInt(handle, 37,0, value, 0);
			if (error != 0) {
				throw new CacheFormatException(error, ReadLastError(handle));
			}
		}

		/// <summary>
		/// Non-indexed string property 38, read through id 38 on Mono and 10038 elsewhere.
		/// </summary>
		internal string GetProperty38() {
			if (handle == IntPtr.Zero) { return ""; }

			IntPtr value = (IsMono())?GetString(handle, 38,0,0,null):GetStringW(handle, 10038,0,0,null);
			int error = GetLastErrorCode(handle);
			if (error != 0) {
				throw new CacheFormatException(error, ReadLastError(handle));
			}
			return (((!IsMono()))?(Marshal.PtrToStringUni(value)):(Marshal.PtrToStringAnsi(value)));
		}

		/// <summary>
		/// Writes property 38 using the same id split.
		/// </summary>
		internal void SetProperty38(string value) {
			if (handle == IntPtr.Zero) { return; }

			int error = (IsMono())?SetString(handle, 38,0, value, 0):SetStringW(handle, 10038,0, value, 0);
			if (error != 0) {
				throw new CacheFormatException(error, ReadLastError(handle));
			}
		}

		/// <summary>
		/// Bool property 39.
		/// </summary>
		internal bool GetProperty39() {
			if (handle == IntPtr.Zero) { return false; }

			bool value = GetBool(handle, 39,0,0,null);
			int error = GetLastErrorCode(handle);
			if (error != 0) {
				throw new CacheFormatException(error, ReadLastError(handle));
			}
			return value;
		}

		/// <summary>
		/// Writes property 39.
		/// </summary>
		internal void SetProperty39(bool value) {
			if (handle == IntPtr.Zero) { return; }

			int error = SetBool(handle, 39,0, value, 0);
			if (error != 0) {
				throw new CacheFormatException(error, ReadLastError(handle));
			}
		}

		/// <summary>
		/// Int property 40.
		/// </summary>
		internal int GetProperty40() {
			if (handle == IntPtr.Zero) { return 0; }

			int value = GetInt(handle, 40,0,0,null);
			int error = GetLastErrorCode(handle);
			if (error != 0) {
				throw new CacheFormatException(error, ReadLastError(handle));
			}
			return value;
		}

		/// <summary>
		/// Writes property 40.
		/// </summary>
		internal void SetProperty40(int value) {
			if (handle == IntPtr.Zero) { return; }

			int error = SetInt(handle, 40,0, value, 0);
			if (error != 0) {
				throw new CacheFormatException(error, ReadLastError(handle));
			}
		}

		/// <summary>
		/// Bool property 41.
		/// </summary>
		internal bool GetProperty41() {
			if (handle == IntPtr.Zero) { return false; }

			bool value = GetBool(handle, 41,0,0,null);
			int error = GetLastErrorCode(handle);
			if (error != 0) {
				throw new CacheFormatException(error, ReadLastError(handle));
			}
			return value;
		}

		/// <summary>
		/// Writes property 41.
		/// </summary>
		internal void SetProperty41(bool value) {
			if (handle == IntPtr.Zero) { return; }

			int error = SetBool(handle, 41,0, value, 0);
			if (error != 0) {
				throw new CacheFormatException(error, ReadLastError(handle));
			}
		}

		/// <summary>
		/// Bool property 42.
		/// </summary>
		internal bool GetProperty42() {
			if (handle == IntPtr.Zero) { return false; }

			bool value = GetBool(handle, 42,0,0,null);
			int error = GetLastErrorCode(handle);
			if (error != 0) {
				throw new CacheFormatException(error, ReadLastError(handle));
			}
			return value;
		}

		/// <summary>
		/// Writes property 42.
		/// </summary>
		internal void SetProperty42(bool value) {
			if (handle == IntPtr.Zero) { return; }

			int error = SetBool(handle, 42,0, value, 0);
			if (error != 0) {
				throw new CacheFormatException(error, ReadLastError(handle));
			}
		}

		/// <summary>
		/// Bool property 43.
		/// </summary>
		internal bool GetProperty43() {
			if (handle == IntPtr.Zero) { return false; }

			bool value = GetBool(handle, 43,0,0,null);
			int error = GetLastErrorCode(handle);
			if (error != 0) {
				throw new CacheFormatException(error, ReadLastError(handle));
			}
			return value;
		}

		/// <summary>
		/// Writes property 43.
		/// </summary>
		internal void SetProperty43(bool value) {
			if (handle == IntPtr.Zero) { return; }

			int error = SetBool(handle, 43,0, value, 0);
			if (error != 0) {
				throw new CacheFormatException(error, ReadLastError(handle));
			}
		}

		/// <summary>
		/// Non-indexed 64-bit property, read through a pointer to the local.
		/// </summary>
		internal long GetProperty44() {
			if (handle == IntPtr.Zero) { return 0; }

			long value = 0;
			unsafe { GetLong(handle, 44,0,0,&value); }
			int error = GetLastErrorCode(handle);
			if (error != 0) {
				throw new CacheFormatException(error, ReadLastError(handle));
			}
			return value;
		}

		/// <summary>
		/// Writes property 44 by reference.
		/// </summary>
		internal void SetProperty44(long value) {
			if (handle == IntPtr.Zero) { return; }

			int error = SetLong(handle, 44,0, ref value, 0);
			if (error != 0) {
				throw new CacheFormatException(error, ReadLastError(handle));
			}
		}

		/// <summary>
		/// Bool property 45.
		/// </summary>
		internal bool GetProperty45() {
			if (handle == IntPtr.Zero) { return false; }

			bool value = GetBool(handle, 45,0,0,null);
			int error = GetLastErrorCode(handle);
			if (error != 0) {
				throw new CacheFormatException(error, ReadLastError(handle));
			}
			return value;
		}

		/// <summary>
		/// Writes property 45.
		/// </summary>
		internal void SetProperty45(bool value) {
			if (handle == IntPtr.Zero) { return; }

			int error = SetBool(handle, 45,0, value, 0);
			if (error != 0) {
				throw new CacheFormatException(error, ReadLastError(handle));
			}
		}

		/// <summary>
		/// Bool property 46.
		/// </summary>
		internal bool GetProperty46() {
			if (handle == IntPtr.Zero) { return false; }

			bool value = GetBool(handle, 46,0,0,null);
			int error = GetLastErrorCode(handle);
			if (error != 0) {
				throw new CacheFormatException(error, ReadLastError(handle));
			}
			return value;
		}

		/// <summary>
		/// Writes property 46.
		/// </summary>
		internal void SetProperty46(bool value) {
			if (handle == IntPtr.Zero) { return; }

			int error = SetBool(handle, 46,0, value, 0);
			if (error != 0) {
				throw new CacheFormatException(error, ReadLastError(handle));
			}
		}

		/// <summary>
		/// Bool property 47.
		/// </summary>
		internal bool GetProperty47() {
			if (handle == IntPtr.Zero) { return false; }

			bool value = GetBool(handle, 47,0,0,null);
			int error = GetLastErrorCode(handle);
			if (error != 0) {
				throw new CacheFormatException(error, ReadLastError(handle));
			}
			return value;
		}

		/// <summary>
		/// Writes property 47.
		/// </summary>
		internal void SetProperty47(bool value) {
			if (handle == IntPtr.Zero) { return; }

			int error = SetBool(handle, 47,0, value, 0);
			if (error != 0) {
				throw new CacheFormatException(error, ReadLastError(handle));
			}
		}

		/// <summary>
		/// Bool property 48.
		/// </summary>
		internal bool GetProperty48() {
			if (handle == IntPtr.Zero) { return false; }

			bool value = GetBool(handle, 48,0,0,null);
			int error = GetLastErrorCode(handle);
			if (error != 0) {
				throw new CacheFormatException(error, ReadLastError(handle));
			}
			return value;
		}

		/// <summary>
		/// Writes property 48.
		/// </summary>
		internal void SetProperty48(bool value) {
			if (handle == IntPtr.Zero) { return; }

			int error = SetBool(handle, 48,0, value, 0);
			if (error != 0) {
				throw new CacheFormatException(error, ReadLastError(handle));
			}
		}

		/// <summary>
		/// Bool property 49.
		/// </summary>
		internal bool GetProperty49() {
			if (handle == IntPtr.Zero) { return false; }

			bool value = GetBool(handle, 49,0,0,null);
			int error = GetLastErrorCode(handle);
			if (error != 0) {
				throw new CacheFormatException(error, ReadLastError(handle));
			}
			return value;
		}

		/// <summary>
		/// Writes property 49.
		/// </summary>
		internal void SetProperty49(bool value) {
			if (handle == IntPtr.Zero) { return; }

			int error = SetBool(handle, 49,0, value, 0);
			if (error != 0) {
				throw new CacheFormatException(error, ReadLastError(handle));
			}
		}

		/// <summary>
		/// Bool property 50.
		/// </summary>
		internal bool GetProperty50() {
			if (handle == IntPtr.Zero) { return false; }

			bool value = GetBool(handle, 50,0,0,null);
			int error = GetLastErrorCode(handle);
			if (error != 0) {
				throw new CacheFormatException(error, ReadLastError(handle));
			}
			return value;
		}

		/// <summary>
		/// Writes property 50.
		/// </summary>
		internal void SetProperty50(bool value) {
			if (handle == IntPtr.Zero) { return; }

			int error = SetBool(handle, 50,0, value, 0);
			if (error != 0) {
				throw new CacheFormatException(error, ReadLastError(handle));
			}
		}

		/// <summary>
		/// Bool property 51.
		/// </summary>
		internal bool GetProperty51() {
			if (handle == IntPtr.Zero) { return false; }

			bool value = GetBool(handle, 51,0,0,null);
			int error = GetLastErrorCode(handle);
			if (error != 0) {
				throw new CacheFormatException(error, ReadLastError(handle));
			}
			return value;
		}

		/// <summary>
		/// Writes property 51.
		/// </summary>
		internal void SetProperty51(bool value) {
			if (handle == IntPtr.Zero) { return; }

			int error = SetBool(handle, 51,0, value, 0);
			if (error != 0) {
				throw new CacheFormatException(error, ReadLastError(handle));
			}
		}

		/// <summary>
		/// Bool property 52.
		/// </summary>
		internal bool GetProperty52() {
			if (handle == IntPtr.Zero) { return false; }

			bool value = GetBool(handle, 52,0,0,null);
			int error = GetLastErrorCode(handle);
			if (error != 0) {
				throw new CacheFormatException(error, ReadLastError(handle));
			}
			return value;
		}

		/// <summary>
		/// Writes property 52.
		/// </summary>
		internal void SetProperty52(bool value) {
			if (handle == IntPtr.Zero) { return; }

			int error = SetBool(handle, 52,0, value, 0);
			if (error != 0) {
				throw new CacheFormatException(error, ReadLastError(handle));
			}
		}

		/// <summary>
		/// The four operation helpers are built once, at the end of the constructor, after the
		/// native object exists and property 249 has been set. They keep their references after
		/// ReleaseResources, but their calls then reach a zero handle.
		/// </summary>
		FileOperations fileOperations;
		DirectoryOperations directoryOperations;
		ShareOperations shareOperations;
		ServiceOperations serviceOperations;

		/// <summary>
		/// Each getter returns the same instance for the lifetime of this object and never creates
		/// a new one.
		/// </summary>
		internal FileOperations GetFileOperations() { return fileOperations; }
		internal DirectoryOperations GetDirectoryOperations() { return directoryOperations; }
		internal ShareOperations GetShareOperations() { return shareOperations; }
		internal ServiceOperations GetServiceOperations() { return serviceOperations; }

	}
}
