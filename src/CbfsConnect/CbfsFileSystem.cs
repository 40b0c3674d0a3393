/*
 * Wraps a native object from the cbfsconnect20 library whose callbacks carry file-system requests,
 * and relays those requests to a managed event sink. The constructor creates the native object
 * through CreateNative and gives it the static DispatchCallback together with a GCHandle to this
 * instance; the returned pointer is kept in state.s. DispatchCallback turns the handle back into
 * this object and switches on a command id. Ids 500 to 506 read, write, seek, flush, close or
 * measure streams that state.m maps from int handles. Ids 1 to 52 unpack arguments, fire one
 * IFileSystemEvents method each, and copy back whatever the handler changed; exceptions become the
 * native event error, whose code the callback returns. The remaining accessor pairs read and write
 * numbered native properties, and each returns a default or does nothing once Release has zeroed
 * state.s.
 */
namespace CbfsConnect {
internal partial class CbfsFileSystem: System.IDisposable {
#region Constants
  /// <summary>
  /// Every DllImport in this class except the last three names this library. The runtime resolves
  /// the name to a platform-specific file on the first call through any of them, so a missing
  /// library shows up as DllNotFoundException at that call rather than when the type loads.
  /// </summary>
  private const string cbfsconnect20 = "cbfsconnect20";
#endregion

  // Member variables.
  private IFileSystemEvents events;
  /// <summary>
  /// Kept in a field so the delegate stays reachable for as long as the native object may call it.
  /// The function pointer marshaled to CreateNative does not keep the delegate alive by itself, and
  /// a collected delegate would leave the native side calling into a dead thunk.
  /// </summary>
  private DispatchDelegate dispatcher;
  /// <summary>
  /// Set to true by the constructor and changed only through SetEventsEnabled; within this class
  /// only GetEventsEnabled reads it.
  /// </summary>
  private bool eventsEnabled;
  /// <summary>
  /// These three helpers are built at the end of the constructor, after the native object exists
  /// and the runtime key is stored, and each receives this instance. Streams, Entries and
  /// Preferences hand them out.
  /// </summary>
  private StreamManager streamManager;
  private FileCache fileCache;
  private SettingsStore settingsStore;
  /// <summary>
  /// Cache for IsMono. It stays null until the first call computes it and is then fixed for the
  /// life of the process. The static constructor sets it to null explicitly before InitializeMono
  /// runs.
  /// </summary>
  private static bool? isMono = null;
  /// <summary>
  /// Per-instance record that this class uses throughout. s holds the native object pointer, which
  /// is zero before creation and after Release. p is the GCHandle given to native code, m maps int
  /// handles to streams for GetStream, L holds the StreamCollection, and v is set once Release has
  /// run.
  /// </summary>
  private nsoftware.Sys.Internal.Public.CIPHLPDLL.X state;

  // P/Invoke declarations.
  [System.Runtime.InteropServices.DllImportAttribute(cbfsconnect20, EntryPoint="CBFSConnect_CBFS_Create", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall, CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
  private static extern System.IntPtr CreateNative(DispatchDelegate callback, System.IntPtr param, string pwd, int arg);
  /// <summary>
  /// Called from Release only while state.s is non-zero. Its result is discarded, and state.s is
  /// zeroed straight afterwards whatever it returns.
  /// </summary>
  [System.Runtime.InteropServices.DllImportAttribute(cbfsconnect20, EntryPoint="CBFSConnect_CBFS_Destroy", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall, CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
  private static extern int DestroyNative(System.IntPtr obj);
  [System.Runtime.InteropServices.DllImportAttribute(cbfsconnect20, EntryPoint="CBFSConnect_CBFS_CheckIndex", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall, CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
  private static extern int CheckIndexNative(System.IntPtr obj, int propId, int arrIndex);
  /// <summary>
  /// The Get overloads all bind CBFSConnect_CBFS_Get and differ only in how the result is
  /// marshaled. propId picks the property, and arrIndex picks the element of an indexed property (0
  /// otherwise). The accessors pass cbVal 0 and lpVal null for int, bool and string reads, and a
  /// pointer to a local long for 64-bit reads.
  /// </summary>
  [System.Runtime.InteropServices.DllImportAttribute(cbfsconnect20, EntryPoint="CBFSConnect_CBFS_Get", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall, CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
  private unsafe static extern int GetInt(System.IntPtr obj, int propId, int arrIndex, int cbVal, long* lpVal);
  /// <summary>
  /// Same entry point and signature as GetInt; only the Size getter reads through this name.
  /// </summary>
  [System.Runtime.InteropServices.DllImportAttribute(cbfsconnect20, EntryPoint="CBFSConnect_CBFS_Get", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall, CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
  private unsafe static extern int GetInt2(System.IntPtr obj, int propId, int arrIndex, int cbVal, long* lpVal);
  [System.Runtime.InteropServices.DllImportAttribute(cbfsconnect20, EntryPoint="CBFSConnect_CBFS_Get", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall, CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
  private unsafe static extern int GetInt3(System.IntPtr obj, int propId, int arrIndex, int cbVal, long* lpVal);
  /// <summary>
  /// The 64-bit value comes back through lpVal, not through the return value, which Timestamp,
  /// Cookie and Limit64 all discard. Each of them starts its local at 0 and returns whatever the
  /// local holds after the call.
  /// </summary>
  [System.Runtime.InteropServices.DllImportAttribute(cbfsconnect20, EntryPoint="CBFSConnect_CBFS_Get", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall, CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
  private unsafe static extern System.IntPtr GetInt64(System.IntPtr obj, int propId, int arrIndex, int cbVal, long* lpVal);
  /// <summary>
  /// By default a bool return is marshaled as a 4-byte Win32 BOOL, so any non-zero int from the
  /// native side reads as true.
  /// </summary>
  [System.Runtime.InteropServices.DllImportAttribute(cbfsconnect20, EntryPoint="CBFSConnect_CBFS_Get", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall, CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
  private unsafe static extern bool GetBool(System.IntPtr obj, int propId, int arrIndex, int cbVal, long* lpVal);
  /// <summary>
  /// Returns a pointer to a native ANSI string. Callers copy it into a managed string with
  /// PtrToStringAnsi, and nothing in this class frees the native memory.
  /// </summary>
  [System.Runtime.InteropServices.DllImportAttribute(cbfsconnect20, EntryPoint="CBFSConnect_CBFS_Get", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall, CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
  private unsafe static extern System.IntPtr GetStringA(System.IntPtr obj, int propId, int arrIndex, int cbVal, long* lpVal);
  /// <summary>
  /// Unicode counterpart of GetStringA. In this class a property read this way uses its ANSI id
  /// plus 10000: Label reads 10005 here, where the Mono path reads 5.
  /// </summary>
  [System.Runtime.InteropServices.DllImportAttribute(cbfsconnect20, EntryPoint="CBFSConnect_CBFS_Get", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
  private unsafe static extern System.IntPtr GetStringW(System.IntPtr obj, int propId, int arrIndex, int cbVal, long* lpVal);
  [System.Runtime.InteropServices.DllImportAttribute(cbfsconnect20, EntryPoint="CBFSConnect_CBFS_Get", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall, CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
  private unsafe static extern System.IntPtr GetBytes(System.IntPtr obj, int propId, int arrIndex, int* cbVal, long* lpVal);
  /// <summary>
  /// The Set overloads all bind CBFSConnect_CBFS_Set. Every setter treats 0 as success. Any other
  /// result is thrown as a CbfsException carrying that code and the text from GetLastErrorText.
  /// </summary>
  [System.Runtime.InteropServices.DllImportAttribute(cbfsconnect20, EntryPoint="CBFSConnect_CBFS_Set", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall, CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
  private static extern int SetInt(System.IntPtr obj, int propId, int arrIndex, int iVal, int cbVal);
  /// <summary>
  /// Same entry point and signature as SetInt; only the Size setter writes through this name.
  /// </summary>
  [System.Runtime.InteropServices.DllImportAttribute(cbfsconnect20, EntryPoint="CBFSConnect_CBFS_Set", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall, CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
  private static extern int SetInt2(System.IntPtr obj, int propId, int arrIndex, int iVal, int cbVal);
  [System.Runtime.InteropServices.DllImportAttribute(cbfsconnect20, EntryPoint="CBFSConnect_CBFS_Set", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall, CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
  private static extern int SetInt3(System.IntPtr obj, int propId, int arrIndex, int iVal, int cbVal);
  [System.Runtime.InteropServices.DllImportAttribute(cbfsconnect20, EntryPoint="CBFSConnect_CBFS_Set", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall, CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
  private static extern int SetObject(System.IntPtr obj, int propId, int arrIndex, object lpVal, int cbVal);
  /// <summary>
  /// The long is passed by reference, so the native side receives its address rather than its
  /// value.
  /// </summary>
  [System.Runtime.InteropServices.DllImportAttribute(cbfsconnect20, EntryPoint="CBFSConnect_CBFS_Set", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall, CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
  private static extern int SetInt64(System.IntPtr obj, int propId, int arrIndex, ref long lpVal, int cbVal);
  /// <summary>
  /// bool is marshaled as a 4-byte BOOL, true as 1 and false as 0.
  /// </summary>
  [System.Runtime.InteropServices.DllImportAttribute(cbfsconnect20, EntryPoint="CBFSConnect_CBFS_Set", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall, CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
  private static extern int SetBool(System.IntPtr obj, int propId, int arrIndex, bool lpVal, int cbVal);
  /// <summary>
  /// The string is marshaled as a null-terminated ANSI copy that lives for the duration of the
  /// call. It carries the runtime key, property 2011, and every string property on the Mono path.
  /// </summary>
  [System.Runtime.InteropServices.DllImportAttribute(cbfsconnect20, EntryPoint="CBFSConnect_CBFS_Set", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall, CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
  private static extern int SetStringA(System.IntPtr obj, int propId, int arrIndex, string lpVal, int cbVal);
  /// <summary>
  /// Unicode counterpart, used for the string properties when IsMono is false, always with the id
  /// shifted up by 10000.
  /// </summary>
  [System.Runtime.InteropServices.DllImportAttribute(cbfsconnect20, EntryPoint="CBFSConnect_CBFS_Set", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
  private static extern int SetStringW(System.IntPtr obj, int propId, int arrIndex, string lpVal, int cbVal);
  [System.Runtime.InteropServices.DllImportAttribute(cbfsconnect20, EntryPoint="CBFSConnect_CBFS_Set", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall, CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
  private static extern int SetPtr(System.IntPtr obj, int propId, int arrIndex, System.IntPtr lpVal, int cbVal);
  [System.Runtime.InteropServices.DllImportAttribute(cbfsconnect20, EntryPoint="CBFSConnect_CBFS_Do", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall, CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
  private unsafe static extern int DoMethod(System.IntPtr obj, int methodId, int paramCount, System.IntPtr* paramValues, int* paramLens, long* retVal);
  /// <summary>
  /// ANSI binding of the event-string entry; EvtStr reaches it when its option is 1.
  /// </summary>
  [System.Runtime.InteropServices.DllImportAttribute(cbfsconnect20, EntryPoint="CBFSConnect_EvtStr", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall, CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
  private static extern System.IntPtr EvtStrA(System.IntPtr va6desc, int len, string buf, int type);
  /// <summary>
  /// Unicode binding of the same entry; EvtStr reaches it when its option is 2, and forwards the
  /// option as type.
  /// </summary>
  [System.Runtime.InteropServices.DllImportAttribute(cbfsconnect20, EntryPoint="CBFSConnect_EvtStr", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
  private static extern System.IntPtr EvtStrW(System.IntPtr va6desc, int len, string buf, int type);
  /// <summary>
  /// The setters read the last-error text straight after a non-zero Set result, so no other call on
  /// this object runs between the failure and the read on that thread.
  /// </summary>
  [System.Runtime.InteropServices.DllImportAttribute(cbfsconnect20, EntryPoint="CBFSConnect_CBFS_GetLastErrorCode", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall, CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
  private static extern int NativeGetLastErrorCode(System.IntPtr obj);
  /// <summary>
  /// Returns a native ANSI pointer, which GetLastErrorText copies into a managed string.
  /// </summary>
  [System.Runtime.InteropServices.DllImportAttribute(cbfsconnect20, EntryPoint="CBFSConnect_CBFS_GetLastError", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall, CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
  private static extern System.IntPtr NativeGetLastError(System.IntPtr obj);
  [System.Runtime.InteropServices.DllImportAttribute(cbfsconnect20, EntryPoint="CBFSConnect_CBFS_SetLastErrorAndCode", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall, CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
  private static extern int NativeSetLastErrorAndCode(System.IntPtr obj, int code, string message);
  /// <summary>
  /// The event error slot is separate from the last error. DispatchCallback clears it before each
  /// dispatch, exceptions fill it through SetErrorInfo, and its code becomes the callback's return
  /// value.
  /// </summary>
  [System.Runtime.InteropServices.DllImportAttribute(cbfsconnect20, EntryPoint="CBFSConnect_CBFS_GetEventErrorCode", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall, CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
  private static extern int NativeGetEventErrorCode(System.IntPtr obj);
  [System.Runtime.InteropServices.DllImportAttribute(cbfsconnect20, EntryPoint="CBFSConnect_CBFS_GetEventError", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall, CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
  private static extern System.IntPtr NativeGetEventError(System.IntPtr obj);
  /// <summary>
  /// Only SetErrorInfo calls this. Passing code 0 with a null message clears the slot.
  /// </summary>
  [System.Runtime.InteropServices.DllImportAttribute(cbfsconnect20, EntryPoint="CBFSConnect_CBFS_SetEventErrorAndCode", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall, CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
  private static extern int NativeSetEventErrorAndCode(System.IntPtr obj, int code, string message);
  /// <summary>
  /// These three OpenSSL and zlib imports are called only from InitializeMono, and only under Mono
  /// on Unix or macOS.
  /// </summary>
  [System.Runtime.InteropServices.DllImportAttribute("crypto", EntryPoint="X509_TRUST_cleanup")]
  protected static extern void X509TrustCleanup();
  [System.Runtime.InteropServices.DllImportAttribute("ssl", EntryPoint="SSL_load_error_strings")]
  protected static extern void SslLoadErrorStrings();
  [System.Runtime.InteropServices.DllImportAttribute("libz", EntryPoint="inflateEnd")]
  protected static extern int InflateEnd(System.IntPtr obj);

  /// <summary>
  /// Chooses between the ANSI and the Unicode binding of the same native entry according to f, and
  /// passes f through as type: 1 gives EvtStrA and 2 gives EvtStrW.
  /// </summary>
  private static System.IntPtr EvtStr(
    System.IntPtr b,
    int c,
    string d,
    int f) {
    switch(f) {
      case 1:
        {
          return EvtStrA(b, c, d, f);
        }
      case 2:
        {
          return EvtStrW(b, c, d, f);
        }
      default:
        {
          // Any other option, for example 0 or 3, throws before any native call is made.
          throw new CbfsException(-1, "Fatal error: invalid EvtStr option.");
        }
    }
  }

  /// <summary>
  /// Turns a DateTime back into a FILETIME count of 100-ns ticks since 1601 UTC. Where
  /// ToFileTimeUtc would throw ArgumentOutOfRangeException, it returns 0 instead. A Utc or
  /// Unspecified value enters the first test only when its year is before 1601, and then always
  /// yields 0. For example, default(DateTime), which is year 1 and Unspecified, becomes 0.
  /// </summary>
  private static long ToFileTime(System.DateTime b) {
    if(b.Kind == System.DateTimeKind.Local || b.Year < 1601) {
      // A Local value is judged by its UTC year, because that is the value ToFileTimeUtc converts.
      // Local 1601-01-01 00:30 at UTC+1 is 1600-12-31 23:30 UTC and yields 0. Local 1600-12-31
      // 23:30 at UTC-1 is 1601-01-01 00:30 UTC and reaches the conversion.
      if(b.Kind != System.DateTimeKind.Local || b.ToUniversalTime().Year < 1601) {
        return 0L;
      }
    }

    // ToFileTimeUtc converts a Local value to UTC first and takes Utc and Unspecified ticks as
    // they stand.
    return b.ToFileTimeUtc();
  }

  /// <summary>
  /// Copies the native ANSI last-error text into a managed string; string.Copy yields an instance
  /// separate from the one PtrToStringAnsi returned.
  /// </summary>
  private string GetLastErrorText(System.IntPtr b) {
    return string.Copy(System.Runtime.InteropServices.Marshal.PtrToStringAnsi(
      NativeGetLastError(b)));
  }

  private int GetLastErrorCode(System.IntPtr b) {
    return NativeGetLastErrorCode(b);
  }

  /// <summary>
  /// Copies text the same way as GetLastErrorText, but from the event error slot that
  /// DispatchCallback and SetErrorInfo use.
  /// </summary>
  private string GetEventErrorText(System.IntPtr b) {
    return string.Copy(System.Runtime.InteropServices.Marshal.PtrToStringAnsi(
      NativeGetEventError(b)));
  }

  private int GetEventErrorCode(System.IntPtr b) {
    return NativeGetEventErrorCode(b);
  }

  /// <summary>
  /// Writes the native object's event error slot. A null argument clears it with code 0 and a null
  /// message, which is what DispatchCallback does before every dispatch. Otherwise b.F() is passed
  /// as the code and b.X() as the message.
  /// </summary>
  public void SetErrorInfo(CbfsException b) {
    if(b == null) {
      NativeSetEventErrorAndCode(state.s, 0, null);
      return;
    }
    
    NativeSetEventErrorAndCode(state.s, b.F(), b.X());
  }

  /// <summary>
  /// Turns a stored event error into a thrown exception. The slot is cleared before the throw, so a
  /// later GetPendingError or callback does not report the same error a second time.
  /// </summary>
  private void ThrowPendingError() {
    CbfsException error = GetPendingError();
    if(error != null) {
      SetErrorInfo(null);
      throw error;
    }
  }

  /// <summary>
  /// Reads the event error slot without changing it. It returns null once released (state.s zero)
  /// or when the code is 0. Otherwise it returns a CbfsException with that code and text; a stored
  /// code 5, for instance, gives new CbfsException(5, text).
  /// </summary>
  protected CbfsException GetPendingError() {
    if(state.s == System.IntPtr.Zero) {
      return null;
    }

    int b = GetEventErrorCode(state.s);
    if(b != 0) {
      return new CbfsException(b, GetEventErrorText(state.s));
    }

    return null;
  }

  public void SetEventsEnabled(bool b) {
    eventsEnabled = b;
  }

  public bool GetEventsEnabled() {
    return eventsEnabled;
  }

  /// <summary>
  /// Order matters here. The delegate, stream map, sink and GCHandle are set up before
  /// CreateNative, because the native object receives the delegate and the handle when it is
  /// created. The runtime key and the helper objects come afterwards, because they need a valid
  /// state.s. If creation fails, the constructor throws and no helper object is built.
  /// </summary>
  public unsafe CbfsFileSystem(object eventSink, object owner, string runtimeKey)
  {
    state = new nsoftware.Sys.Internal.Public.CIPHLPDLL.X();
    // state.s starts at zero, so every accessor behaves as if released until CreateNative
    // succeeds.
    System.IntPtr f = System.IntPtr.Zero;
    state.s = f;
    dispatcher = new DispatchDelegate(DispatchCallback);
    eventsEnabled = true;
    // Starts empty. GetStream looks handles up here for commands 500 to 506.
    state.m = new System.Collections.Generic.Dictionary<int, System.IO.Stream>();
    events = (IFileSystemEvents)eventSink;
    // A normal GCHandle keeps this instance reachable while the native object refers to it. Its
    // IntPtr form is the param that every DispatchCallback receives and turns back into this
    // object. Release frees it.
    state.p = System.Runtime.InteropServices.GCHandle.Alloc(this);
    // The last argument is 0 under Mono and 1 otherwise. The same IsMono test decides throughout
    // this class whether strings cross the boundary as ANSI or as UTF-16.
    System.IntPtr r = CreateNative(dispatcher, (System.IntPtr)(state.p), null, 
      IsMono() ? 0 : 
      1);
    state.s = r;
    // A zero pointer means the native object was not created, and callers get a CbfsException with
    // code -1.
    if(state.s == System.IntPtr.Zero) {
      throw new CbfsException(-1, "Fatal error: cannot create internal object.");
    }

    // Stores runtimeKey in property 249 as an ANSI string immediately after creation, before any
    // helper object is built; the call's result is not examined.
    SetStringA(state.s, 249, 0, runtimeKey, 0);
    streamManager = new StreamManager(this);
    // Constructed as a StreamCollection and held as an ICollection, so the as-cast back succeeds
    // and state.L receives this same instance.
    System.Collections.ICollection v = new StreamCollection(this);
    state.L = v as StreamCollection;
    fileCache = new FileCache(this);
    settingsStore = new SettingsStore(this);
  }

  /// <summary>
  /// Runs only when Dispose was not called, because Dispose suppresses finalization. It passes
  /// false, and Release does the same work either way.
  /// </summary>
  ~CbfsFileSystem() {
    Release(false);
  }

  /// <summary>
  /// Runs once, before the type is first used. Any exception from InitializeMono, such as a missing
  /// OpenSSL or zlib library, is swallowed. An exception escaping a static constructor would make
  /// every later use of the type throw TypeInitializationException.
  /// </summary>
  static CbfsFileSystem() {
    isMono = null;
    try { InitializeMono(); 
    } catch { 
    }
  }

  /// <summary>
  /// Under Mono on Unix or macOS, calls one function from each of the zlib, OpenSSL crypto and
  /// OpenSSL ssl libraries. Binding each P/Invoke loads its library on the spot, so loading happens
  /// during type initialization, and a failure lands in the static constructor's catch. The test
  /// matches IsMono, but its result is not cached.
  /// </summary>
  private static void InitializeMono() {
    bool b = System.Type.GetType("Mono.Runtime") != null && 
      (System.Environment.OSVersion.Platform == System.PlatformID.Unix ||
      System.Environment.OSVersion.Platform == System.PlatformID.MacOSX);
    if(b) {
      // inflateEnd returns an error code for a null stream, and that code is ignored here.
      InflateEnd(System.IntPtr.Zero);
      X509TrustCleanup();
      SslLoadErrorStrings();
    }
  }

  /// <summary>
  /// True only when the Mono.Runtime type exists and the OS reports Unix or MacOSX. Mono on Windows
  /// gives false, and so does .NET Core or later on Linux, which has no Mono.Runtime type. The
  /// first call computes the value and stores it in isMono; later calls return the cached value.
  /// </summary>
  private static bool IsMono() {
    if(!isMono.HasValue) {
      isMono = System.Type.GetType("Mono.Runtime") != null && 
        (System.Environment.OSVersion.Platform == System.PlatformID.Unix ||
        System.Environment.OSVersion.Platform == System.PlatformID.MacOSX);
    }
    return isMono.Value;
  }

  /// <summary>
  /// Releases the native object, then suppresses finalization so the finalizer does not call
  /// Release a second time.
  /// </summary>
  public void Dispose() {
    Release(true);
    System.GC.SuppressFinalize(this);
  }

  /// <summary>
  /// Destroys the native object and frees the GCHandle, at most once. The work runs under a lock on
  /// this instance and is skipped when state.v is already set. Afterwards state.s is zero, so every
  /// getter returns its default and every setter does nothing.
  /// </summary>
  public void Release(bool disposing) {
    if(!state.v) {
      System.IDisposable syncRoot = (System.IDisposable)this;
      System.Threading.Monitor.Enter(syncRoot);
      try {
        // A zero pointer skips DestroyNative, but the handle is still freed.
        if(state.s != System.IntPtr.Zero) {
          DestroyNative(state.s);
        }
        // Zeroed before the handle is freed, so the guard in every accessor already sees a
        // released object.
        state.s = System.IntPtr.Zero;
        // Freeing the GCHandle makes this instance collectable again. Freeing it twice would throw
        // InvalidOperationException, which is why state.v gates this block.
        state.p.Free();
      } finally {
        System.Threading.Monitor.Exit(syncRoot);
      }
    }
    
    // Set after the block, so a second Release or Dispose, or the finalizer after an explicit
    // Release, skips the destroy and the free.
    state.v = true;
  }

  #region Stream Lookup

  /// <summary>
  /// nObject points at a 32-bit handle value, and that value is the key into the stream map.
  /// </summary>
  internal System.IO.Stream GetStreamByHandle(System.IntPtr nObject) {
    return GetStream(System.Runtime.InteropServices.Marshal.ReadInt32(nObject));
  }
  /// <summary>
  /// Returns null when no stream is registered for the handle, because TryGetValue leaves the out
  /// variable null on a miss.
  /// </summary>
  internal System.IO.Stream GetStream(int fHandle) {
    System.IO.Stream stream = null;
    state.m.TryGetValue(fHandle, out stream);
    return stream;
  }

  #endregion

  #region Callback Dispatcher

  /// <summary>
  /// Entry point that the native object calls for every stream command and every event. param is
  /// the GCHandle from the constructor, and cmd_id selects the command. cmd_values holds one
  /// pointer-sized slot per argument, and cmd_lens holds buffer lengths for some of them. Each case
  /// reads its arguments from the slots, calls the stream or the sink, and writes results back into
  /// the same slots or through the pointers they hold. The event error code is the return value,
  /// with 0 meaning success.
  /// </summary>
  internal unsafe static int DispatchCallback(System.IntPtr param, int conn_id, int cmd_id, 
      System.IntPtr* cmd_values, int* cmd_lens) {
    System.Runtime.InteropServices.GCHandle gch = 
      (System.Runtime.InteropServices.GCHandle)param;
    // With a null Target or no sink, the callback returns 0 without dispatching and without
    // touching the error slot.
    CbfsFileSystem obj = (CbfsFileSystem)gch.Target;
    int ret_code = 0;
    if((obj == null) || (obj.events == null)) {
      return (int)ret_code;
    }

    // Tells the host that this managed thread must stay on its current OS thread until
    // EndThreadAffinity runs in the finally block.
    System.Threading.Thread.BeginThreadAffinity();
    try {
    // Because the slot is cleared here, a handler that finishes without any exception yields a
    // return value of 0.
    obj.SetErrorInfo(null);
    // conn_id has only a default case, so it has no effect on dispatch.
    switch(conn_id) {
      default:
        break;
    }
    // Commands 500 to 506 service streams registered in state.m, and 1 to 52 fire one sink method
    // each; 505 does nothing. Any other id falls through with the slot still cleared, so the
    // callback returns 0.
    switch(cmd_id) {
      case 500: {
        // Read: cmd_lens[1] is the capacity of the native buffer in cmd_values[1]. A single Read
        // may return fewer bytes; that count replaces cmd_lens[1], yet the whole managed buffer is
        // copied out. With a capacity of 4096 and 100 bytes read, cmd_lens[1] becomes 100 and 4096
        // bytes are copied, the last 3996 of them zero. An unknown handle leaves io2 null, and the
        // call throws NullReferenceException.
        System.IO.Stream io2 = obj.GetStreamByHandle(cmd_values[0]);
        byte[] cmd_p2 = new byte[cmd_lens[1]];
        cmd_lens[1] = io2.Read(cmd_p2, 0, cmd_p2.Length);
        System.Runtime.InteropServices.Marshal.Copy(cmd_p2, 0, cmd_values[1], 
          cmd_p2.Length);

        break;
      }
      case 501: {
        // Write: copies exactly cmd_lens[1] bytes out of native memory and writes them all, so the
        // length reported back equals the length given. A length of 0 writes nothing and reports
        // 0.
        System.IO.Stream io2 = obj.GetStreamByHandle(cmd_values[0]);
        byte[] cmd_p2 = new byte[cmd_lens[1]];
        System.Runtime.InteropServices.Marshal.Copy(cmd_values[1], cmd_p2, 0, 
          cmd_lens[1]);
        io2.Write(cmd_p2, 0, cmd_p2.Length);
        cmd_lens[1] = cmd_p2.Length;

        break;
      }
      case 502: {
        // Seek: the 64-bit offset is read through the pointer in cmd_values[1], and the origin is
        // a 32-bit int read through cmd_values[2], cast to SeekOrigin (0 Begin, 1 Current, 2 End).
        // The new position is written back over the offset, so offset 10 from Current at position
        // 90 stores 100.
        System.IO.Stream io2 = obj.GetStreamByHandle(cmd_values[0]);
        long npos = System.Runtime.InteropServices.Marshal.ReadInt64(
          cmd_values[1]);
        System.IO.SeekOrigin seekOrigin = 
          (System.IO.SeekOrigin)System.Runtime.InteropServices.Marshal.ReadInt32(
          cmd_values[2]);
        System.Runtime.InteropServices.Marshal.WriteInt64(cmd_values[1], 
          io2.Seek(npos, seekOrigin));

        break;
      }
      case 503: {
        // Flush writes no result back; a failure reaches the native side only as the event error
        // code.
        System.IO.Stream io2 = obj.GetStreamByHandle(cmd_values[0]);
        io2.Flush();

        break;
      }
      case 504: {
        // Close is the only stream command that tolerates an unknown handle. The map entry stays
        // in state.m after Close.
        System.IO.Stream io2 = obj.GetStreamByHandle(cmd_values[0]);
        if(io2 != null) {
          io2.Close();
        }

        break;
      }
      case 506: {
        // Length is stored pointer-sized: 8 bytes in a 64-bit process and 4 in a 32-bit one. In a
        // 32-bit process, a length above int.MaxValue makes the IntPtr conversion throw
        // OverflowException, and the call reports code -1.
        System.IO.Stream io2 = obj.GetStreamByHandle(cmd_values[0]);
        System.Runtime.InteropServices.Marshal.WriteIntPtr(cmd_values[1], 
          (System.IntPtr)io2.Length);

        break;
      }

/*
 *  CBFS event handler dispatch.
 */
      case 1: {
        // Event arguments share one layout. Strings arrive as pointers, decoded as ANSI under Mono
        // and as UTF-16 otherwise. 64-bit values are read through the pointer in their slot, while
        // int and bool values sit in the slot itself, a bool being any non-zero slot. A value the
        // handler may change is wrapped in a one-element array and copied back after the call;
        // plain arguments are input only.
        string FileName = (IsMono() ? 
          System.Runtime.InteropServices.Marshal.PtrToStringAnsi(cmd_values[0]):
          System.Runtime.InteropServices.Marshal.PtrToStringUni(cmd_values[0]));
        // fileId is read through its pointer and is not written back.
        long fileId = System.Runtime.InteropServices.Marshal.ReadInt64(
          cmd_values[1]);
        System.IntPtr[] params2;
        params2 = new System.IntPtr[1] { cmd_values[2]
        };
        System.IntPtr[] dataExtents;
        dataExtents = new System.IntPtr[1] { cmd_values[3]
        };
        // deleteFile goes back to slot 4 as 1 or 0.
        bool[] deleteFile = new bool[1]{(cmd_values[4] != System.IntPtr.Zero)};
        // The explicit IntPtr-to-int cast is checked: in a 64-bit process a slot value outside the
        // int range throws OverflowException, which the catch reports as code -1.
        int[] requestFlags = new int[1]{(int)cmd_values[5]};
        obj.events.FireCanFileBeDeleted((string)FileName, fileId, params2, 
          dataExtents, (bool[])deleteFile, (int[])requestFlags);
        // params2 and dataExtents go back into their slots, so a pointer the handler stores
        // replaces the one the native side passed.
        cmd_values[2] = params2[0];
        cmd_values[3] = dataExtents[0];
        cmd_values[4] = ((bool[])deleteFile)[0] ? (System.IntPtr)1 : 
          System.IntPtr.Zero;
        cmd_values[5] = (System.IntPtr)((int[])requestFlags)[0];

        break;
      }
      // security and params2 are passed as plain IntPtr values, so the handler cannot replace
      // them; only requestFlags is written back, to slot 4.
      case 2: {
        string FileName = (IsMono() ? 
          System.Runtime.InteropServices.Marshal.PtrToStringAnsi(cmd_values[0]):
          System.Runtime.InteropServices.Marshal.PtrToStringUni(cmd_values[0]));
        long fileId = System.Runtime.InteropServices.Marshal.ReadInt64(
          cmd_values[1]);
        System.IntPtr security = cmd_values[2];
        System.IntPtr params2 = cmd_values[3];
        int[] requestFlags = new int[1]{(int)cmd_values[4]};
        obj.events.FireCleanupFile((string)FileName, fileId, security, params2, 
          (int[])requestFlags);
        cmd_values[4] = (System.IntPtr)((int[])requestFlags)[0];

        break;
      }
      // baseDirName and control are input only. The params2 pointer goes back to slot 1 and
      // requestFlags to slot 3.
      case 3: {
        string baseDirName = (IsMono() ? 
          System.Runtime.InteropServices.Marshal.PtrToStringAnsi(cmd_values[0]):
          System.Runtime.InteropServices.Marshal.PtrToStringUni(cmd_values[0]));
        System.IntPtr[] params2;
        params2 = new System.IntPtr[1] { cmd_values[1]
        };
        System.IntPtr control = cmd_values[2];
        int[] requestFlags = new int[1]{(int)cmd_values[3]};
        obj.events.FireCloseDirectoryEnumeration((string)baseDirName, 
          (System.IntPtr[])params2, control, (int[])requestFlags);
        cmd_values[1] = params2[0];
        cmd_values[3] = (System.IntPtr)((int[])requestFlags)[0];

        break;
      }
      // isFlush is true for any non-zero slot 1. Slots 3 and 4 reach the handler by value, so only
      // requestFlags comes back, to slot 5.
      case 4: {
        string FileName = (IsMono() ? 
          System.Runtime.InteropServices.Marshal.PtrToStringAnsi(cmd_values[0]):
          System.Runtime.InteropServices.Marshal.PtrToStringUni(cmd_values[0]));
        bool isFlush = (cmd_values[1] != System.IntPtr.Zero);
        long fileId = System.Runtime.InteropServices.Marshal.ReadInt64(
          cmd_values[2]);
        System.IntPtr security = cmd_values[3];
        System.IntPtr params2 = cmd_values[4];
        int[] requestFlags = new int[1]{(int)cmd_values[5]};
        obj.events.FireCloseFile((string)FileName, (bool)isFlush, fileId, 
          security, params2, (int[])requestFlags);
        cmd_values[5] = (System.IntPtr)((int[])requestFlags)[0];

        break;
      }
      // Matches case 1 except at slot 4, which here is a control pointer passed by value and not
      // returned. Case 6 uses the same layout.
      case 5: {
        string FileName = (IsMono() ? 
          System.Runtime.InteropServices.Marshal.PtrToStringAnsi(cmd_values[0]):
          System.Runtime.InteropServices.Marshal.PtrToStringUni(cmd_values[0]));
        long fileId = System.Runtime.InteropServices.Marshal.ReadInt64(
          cmd_values[1]);
        System.IntPtr[] params2;
        params2 = new System.IntPtr[1] { cmd_values[2]
        };
        System.IntPtr[] dataExtents;
        dataExtents = new System.IntPtr[1] { cmd_values[3]
        };
        System.IntPtr control = cmd_values[4];
        int[] requestFlags = new int[1]{(int)cmd_values[5]};
        obj.events.FireCloseHardLinksEnumeration((string)FileName, (long)fileId, 
          (System.IntPtr[])params2, (System.IntPtr[])dataExtents, control, 
          (int[])requestFlags);
        cmd_values[2] = params2[0];
        cmd_values[3] = dataExtents[0];
        cmd_values[5] = (System.IntPtr)((int[])requestFlags)[0];

        break;
      }
      // Same slots and write-back as case 5; only the sink method differs.
      case 6: {
        string FileName = (IsMono() ? 
          System.Runtime.InteropServices.Marshal.PtrToStringAnsi(cmd_values[0]):
          System.Runtime.InteropServices.Marshal.PtrToStringUni(cmd_values[0]));
        long fileId = System.Runtime.InteropServices.Marshal.ReadInt64(
          cmd_values[1]);
        System.IntPtr[] params2;
        params2 = new System.IntPtr[1] { cmd_values[2]
        };
        System.IntPtr[] dataExtents;
        dataExtents = new System.IntPtr[1] { cmd_values[3]
        };
        System.IntPtr control = cmd_values[4];
        int[] requestFlags = new int[1]{(int)cmd_values[5]};
        obj.events.FireCloseNamedStreamsEnumeration((string)FileName, (long)fileId, 
          (System.IntPtr[])params2, (System.IntPtr[])dataExtents, control, 
          (int[])requestFlags);
        cmd_values[2] = params2[0];
        cmd_values[3] = dataExtents[0];
        cmd_values[5] = (System.IntPtr)((int[])requestFlags)[0];

        break;
      }
      // The only input is the control pointer, and requestFlags goes back to slot 1.
      case 7: {
        System.IntPtr control = cmd_values[0];
        int[] requestFlags = new int[1]{(int)cmd_values[1]};
        obj.events.FireCloseQuotasEnumeration(control, (int[])requestFlags);
        cmd_values[1] = (System.IntPtr)((int[])requestFlags)[0];

        break;
      }
      // Eleven slots, the same layout case 34 uses. The five ints come straight from slots 1 to 5.
      // allocationSize and creationTime are read through pointers as raw 64-bit values, and
      // creationTime is not converted to a DateTime, unlike the times in cases 13 and 20.
      // security, extraCreateParams and requestFlags return to slots 8 to 10.
      case 8: {
        string FileName = (IsMono() ? 
          System.Runtime.InteropServices.Marshal.PtrToStringAnsi(cmd_values[0]):
          System.Runtime.InteropServices.Marshal.PtrToStringUni(cmd_values[0]));
        int shareMode = (int)cmd_values[1];
        int access = (int)cmd_values[2];
        int disposition = (int)cmd_values[3];
        int createOptions = (int)cmd_values[4];
        int fileAttributes = (int)cmd_values[5];
        long allocationSize = System.Runtime.InteropServices.Marshal.ReadInt64(
          cmd_values[6]);
        long creationTime = System.Runtime.InteropServices.Marshal.ReadInt64(
          cmd_values[7]);
        System.IntPtr[] security;
        security = new System.IntPtr[1] { cmd_values[8]
        };
        System.IntPtr[] extraCreateParams;
        extraCreateParams = new System.IntPtr[1] { cmd_values[9]
        };
        int[] requestFlags = new int[1]{(int)cmd_values[10]};
        obj.events.FireCreateFile((string)FileName, (int)shareMode, (int)access, 
          (int)disposition, (int)createOptions, (int)fileAttributes, 
          (long)allocationSize, (long)creationTime, (System.IntPtr[])security, 
          (System.IntPtr[])extraCreateParams, (int[])requestFlags);
        cmd_values[8] = ((System.IntPtr[])security)[0];
        cmd_values[9] = ((System.IntPtr[])extraCreateParams)[0];
        cmd_values[10] = (System.IntPtr)((int[])requestFlags)[0];

        break;
      }
      // Two strings, then fileId read through a pointer, then security and extraCreateParams in
      // replaceable form as in case 8.
      case 9: {
        string FileName = (IsMono() ? 
          System.Runtime.InteropServices.Marshal.PtrToStringAnsi(cmd_values[0]):
          System.Runtime.InteropServices.Marshal.PtrToStringUni(cmd_values[0]));
        string fullTargetName = (IsMono() ? 
          System.Runtime.InteropServices.Marshal.PtrToStringAnsi(cmd_values[1]):
          System.Runtime.InteropServices.Marshal.PtrToStringUni(cmd_values[1]));
        long fileId = System.Runtime.InteropServices.Marshal.ReadInt64(
          cmd_values[2]);
        System.IntPtr[] security;
        security = new System.IntPtr[1] { cmd_values[3]
        };
        System.IntPtr[] extraCreateParams;
        extraCreateParams = new System.IntPtr[1] { cmd_values[4]
        };
        int[] requestFlags = new int[1]{(int)cmd_values[5]};
        obj.events.FireCreateHardLink((string)FileName, (string)fullTargetName, 
          (long)fileId, (System.IntPtr[])security, 
          (System.IntPtr[])extraCreateParams, (int[])requestFlags);
        cmd_values[3] = ((System.IntPtr[])security)[0];
        cmd_values[4] = ((System.IntPtr[])extraCreateParams)[0];
        cmd_values[5] = (System.IntPtr)((int[])requestFlags)[0];

        break;
      }
      // The name is input only; params2 and requestFlags return to slots 1 and 2.
      case 10: {
        string FileName = (IsMono() ? 
          System.Runtime.InteropServices.Marshal.PtrToStringAnsi(cmd_values[0]):
          System.Runtime.InteropServices.Marshal.PtrToStringUni(cmd_values[0]));
        System.IntPtr[] params2;
        params2 = new System.IntPtr[1] { cmd_values[1]
        };
        int[] requestFlags = new int[1]{(int)cmd_values[2]};
        obj.events.FireDeleteFile((string)FileName, (System.IntPtr[])params2, 
          (int[])requestFlags);
        cmd_values[1] = ((System.IntPtr[])params2)[0];
        cmd_values[2] = (System.IntPtr)((int[])requestFlags)[0];

        break;
      }
      // Slot 1 becomes reparseDefinition through a ternary whose two branches give the same
      // address: zero stays IntPtr.Zero, and any other value is rebuilt from its 64-bit form.
      // Every buffer argument below follows the same pattern. The buffer's length is the int in
      // slot 2.
      case 11: {
        string fileName = (IsMono() ? 
          System.Runtime.InteropServices.Marshal.PtrToStringAnsi(cmd_values[0]):
          System.Runtime.InteropServices.Marshal.PtrToStringUni(cmd_values[0]));
        System.IntPtr reparseDefinition = (cmd_values[1].ToInt64()==0)?
          (System.IntPtr.Zero):(new System.IntPtr(cmd_values[1].ToInt64()));
        int reparseDefinitionLen = (int)cmd_values[2];
        long fileId = System.Runtime.InteropServices.Marshal.ReadInt64(
          cmd_values[3]);
        System.IntPtr[] params2;
        params2 = new System.IntPtr[1] { cmd_values[4]
        };
        System.IntPtr[] dataExtents;
        dataExtents = new System.IntPtr[1] { cmd_values[5]
        };
        int[] requestFlags = new int[1]{(int)cmd_values[6]};
        obj.events.FireDeleteReparsePoint((string)fileName, reparseDefinition, 
          (int)reparseDefinitionLen, (long)fileId, 
          (System.IntPtr[])params2, (System.IntPtr[])dataExtents, 
          (int[])requestFlags);
        cmd_values[4] = ((System.IntPtr[])params2)[0];
        cmd_values[5] = ((System.IntPtr[])dataExtents)[0];
        cmd_values[6] = (System.IntPtr)((int[])requestFlags)[0];

        break;
      }
      // cancelReason is the only argument, and it goes back to slot 0 after the handler runs.
      case 12: {
        int[] cancelReason = new int[1]{(int)cmd_values[0]};
        obj.events.FireEjected(cancelReason);
        cmd_values[0] = (System.IntPtr)((int[])cancelReason)[0];

        break;
      }
      // Directory enumeration over 21 slots. directoryName, searchPattern, restartScan,
      // indexedScan and enumerationIndex are inputs. Every other value describes one entry and is
      // in/out, and the fileName and shortFileName arrays start with the current contents of their
      // native buffers.
      case 13: {
        string directoryName = (IsMono() ? 
          System.Runtime.InteropServices.Marshal.PtrToStringAnsi(cmd_values[0]):
          System.Runtime.InteropServices.Marshal.PtrToStringUni(cmd_values[0]));
        string searchPattern = (IsMono() ? 
          System.Runtime.InteropServices.Marshal.PtrToStringAnsi(cmd_values[1]):
          System.Runtime.InteropServices.Marshal.PtrToStringUni(cmd_values[1]));
        bool restartScan = (cmd_values[2] != System.IntPtr.Zero);
        bool indexedScan = (cmd_values[3] != System.IntPtr.Zero);
        bool[] eof = new bool[1]{(cmd_values[4] != System.IntPtr.Zero)};
        string[] fileName = new string[1]{(IsMono() ? 
          System.Runtime.InteropServices.Marshal.PtrToStringAnsi(
          cmd_values[5]):
          System.Runtime.InteropServices.Marshal.PtrToStringUni(
          cmd_values[5]))};
        string[] shortFileName = new string[1]{(IsMono() ? 
          System.Runtime.InteropServices.Marshal.PtrToStringAnsi(
          cmd_values[6]):
          System.Runtime.InteropServices.Marshal.PtrToStringUni(
          cmd_values[6]))};
        // Incoming times are FILETIME values read through pointers and turned into Utc DateTimes.
        // A negative value makes FromFileTimeUtc throw ArgumentOutOfRangeException, which the
        // catch reports as code -1.
        System.DateTime[] creationTime = new System.DateTime[1]{(System.DateTime.FromFileTimeUtc(
          System.Runtime.InteropServices.Marshal.ReadInt64(cmd_values[7])))};
        System.DateTime[] lastAccessTime = new System.DateTime[1]{(System.DateTime.FromFileTimeUtc(
          System.Runtime.InteropServices.Marshal.ReadInt64(cmd_values[8])))};
        System.DateTime[] lastWriteTime = new System.DateTime[1]{(System.DateTime.FromFileTimeUtc(
          System.Runtime.InteropServices.Marshal.ReadInt64(cmd_values[9])))};
        System.DateTime[] changeTime = new System.DateTime[1]{(System.DateTime.FromFileTimeUtc(
          System.Runtime.InteropServices.Marshal.ReadInt64(cmd_values[10])))};
        long[] size = new long[1]{(System.Runtime.InteropServices.Marshal.ReadInt64(cmd_values[11]))};
        long[] allocationSize = new long[1]{(
          System.Runtime.InteropServices.Marshal.ReadInt64(cmd_values[12]))};
        long[] attributes = new long[1]{(
          System.Runtime.InteropServices.Marshal.ReadInt64(cmd_values[13]))};
        long[] fileId = new long[1]{(System.Runtime.InteropServices.Marshal.ReadInt64(cmd_values[14]))};
        long[] fileIndex = new long[1]{(
          System.Runtime.InteropServices.Marshal.ReadInt64(cmd_values[15]))};
        long enumerationIndex = System.Runtime.InteropServices.Marshal.ReadInt64(
          cmd_values[16]);
        System.IntPtr[] params2;
        params2 = new System.IntPtr[1] { cmd_values[17]
        };
        System.IntPtr[] security;
        security = new System.IntPtr[1] { cmd_values[18]
        };
        System.IntPtr[] ea;
        ea = new System.IntPtr[1] { cmd_values[19]
        };
        int[] requestFlags = new int[1]{(int)cmd_values[20]};
        obj.events.FireEnumerateDirectory((string)directoryName, 
          (string)searchPattern, (bool)restartScan, (bool)indexedScan, 
          (bool[])eof, (string[])fileName, (string[])shortFileName, 
          (System.DateTime[])creationTime, (System.DateTime[])lastAccessTime, 
          (System.DateTime[])lastWriteTime, (System.DateTime[])changeTime, 
          (long[])size, (long[])allocationSize, (long[])attributes, 
          (long[])fileId, (long[])fileIndex, (long)enumerationIndex, 
          (System.IntPtr[])params2, (System.IntPtr[])security, 
          (System.IntPtr[])ea, (int[])requestFlags);
        // eof goes back as 1 or 0. For each of the two strings, U receives the handler's string,
        // the native buffer pointer and its current length, and its int result replaces that
        // length in cmd_lens.
        cmd_values[4] = ((bool[])eof)[0] ? (System.IntPtr)1 : System.IntPtr.Zero;
        cmd_lens[5] = U(((string[])fileName)[0], cmd_values[5], 
          cmd_lens[5]);
        cmd_lens[6] = U(((string[])shortFileName)[0], cmd_values[6], 
          cmd_lens[6]);
        // Times go back through ToFileTime, so a DateTime the handler sets to default or to a date
        // before 1601 reaches the native side as 0.
        System.Runtime.InteropServices.Marshal.WriteInt64(cmd_values[7], 
          ToFileTime(((System.DateTime[])creationTime)[0]));
        System.Runtime.InteropServices.Marshal.WriteInt64(cmd_values[8], 
          ToFileTime(((System.DateTime[])lastAccessTime)[0]));
        System.Runtime.InteropServices.Marshal.WriteInt64(cmd_values[9], 
          ToFileTime(((System.DateTime[])lastWriteTime)[0]));
        System.Runtime.InteropServices.Marshal.WriteInt64(cmd_values[10], 
          ToFileTime(((System.DateTime[])changeTime)[0]));
        // Size, allocation size, attributes, file id and file index are written through their
        // pointers as the handler left them; enumerationIndex is not written back.
        System.Runtime.InteropServices.Marshal.WriteInt64(cmd_values[11], 
          ((long[])size)[0]);
        System.Runtime.InteropServices.Marshal.WriteInt64(cmd_values[12], 
          ((long[])allocationSize)[0]);
        System.Runtime.InteropServices.Marshal.WriteInt64(cmd_values[13], 
          ((long[])attributes)[0]);
        System.Runtime.InteropServices.Marshal.WriteInt64(cmd_values[14], 
          ((long[])fileId)[0]);
        System.Runtime.InteropServices.Marshal.WriteInt64(cmd_values[15], 
          ((long[])fileIndex)[0]);
        // The three pointer arrays and requestFlags return to slots 17 to 20.
        cmd_values[17] = ((System.IntPtr[])params2)[0];
        cmd_values[18] = ((System.IntPtr[])security)[0];
        cmd_values[19] = ((System.IntPtr[])ea)[0];
        cmd_values[20] = (System.IntPtr)((int[])requestFlags)[0];

        break;
      }
      // Hard-link enumeration: eof, fileName and fileIndex are in/out. fileId is read through its
      // pointer and is not returned, and fileName goes back through U with the length in
      // cmd_lens[2].
      case 14: {
        string directoryName = (IsMono() ? 
          System.Runtime.InteropServices.Marshal.PtrToStringAnsi(cmd_values[0]):
          System.Runtime.InteropServices.Marshal.PtrToStringUni(cmd_values[0]));
        bool[] eof = new bool[1]{(cmd_values[1] != System.IntPtr.Zero)};
        string[] fileName = new string[1]{(IsMono() ? 
          System.Runtime.InteropServices.Marshal.PtrToStringAnsi(
          cmd_values[2]):
          System.Runtime.InteropServices.Marshal.PtrToStringUni(
          cmd_values[2]))};
        long[] fileIndex = new long[1]{(
          System.Runtime.InteropServices.Marshal.ReadInt64(cmd_values[3]))};
        long fileId = System.Runtime.InteropServices.Marshal.ReadInt64(
          cmd_values[4]);
        System.IntPtr[] params2;
        params2 = new System.IntPtr[1] { cmd_values[5]
        };
        System.IntPtr[] security;
        security = new System.IntPtr[1] { cmd_values[6]
        };
        System.IntPtr[] ea;
        ea = new System.IntPtr[1] { cmd_values[7]
        };
        int[] requestFlags = new int[1]{(int)cmd_values[8]};
        obj.events.FireEnumerateHardLinks((string)directoryName, 
          (bool[])eof, (string[])fileName, (long[])fileIndex, 
          (long)fileId, (System.IntPtr[])params2, (System.IntPtr[])security, 
          (System.IntPtr[])ea, (int[])requestFlags);
        cmd_values[1] = ((bool[])eof)[0] ? (System.IntPtr)1 : System.IntPtr.Zero;
        cmd_lens[2] = U(((string[])fileName)[0], cmd_values[2], 
          cmd_lens[2]);
        System.Runtime.InteropServices.Marshal.WriteInt64(cmd_values[3], 
          ((long[])fileIndex)[0]);
        cmd_values[5] = ((System.IntPtr[])params2)[0];
        cmd_values[6] = ((System.IntPtr[])security)[0];
        cmd_values[7] = ((System.IntPtr[])ea)[0];
        cmd_values[8] = (System.IntPtr)((int[])requestFlags)[0];

        break;
      }
      // Same as case 14 plus size, which is read and written through the pointer in slot 4. fileId
      // moves to slot 5, and every later slot shifts by one.
      case 15: {
        string directoryName = (IsMono() ? 
          System.Runtime.InteropServices.Marshal.PtrToStringAnsi(cmd_values[0]):
          System.Runtime.InteropServices.Marshal.PtrToStringUni(cmd_values[0]));
        bool[] eof = new bool[1]{(cmd_values[1] != System.IntPtr.Zero)};
        string[] fileName = new string[1]{(IsMono() ? 
          System.Runtime.InteropServices.Marshal.PtrToStringAnsi(
          cmd_values[2]):
          System.Runtime.InteropServices.Marshal.PtrToStringUni(
          cmd_values[2]))};
        long[] fileIndex = new long[1]{(
          System.Runtime.InteropServices.Marshal.ReadInt64(cmd_values[3]))};
        long[] size = new long[1]{(
          System.Runtime.InteropServices.Marshal.ReadInt64(cmd_values[4]))};
        long fileId = System.Runtime.InteropServices.Marshal.ReadInt64(
          cmd_values[5]);
        System.IntPtr[] params2;
        params2 = new System.IntPtr[1] { cmd_values[6]
        };
        System.IntPtr[] security;
        security = new System.IntPtr[1] { cmd_values[7]
        };
        System.IntPtr[] ea;
        ea = new System.IntPtr[1] { cmd_values[8]
        };
        int[] requestFlags = new int[1]{(int)cmd_values[9]};
        obj.events.FireEnumerateNamedStreams((string)directoryName, 
          (bool[])eof, (string[])fileName, (long[])fileIndex, 
          (long[])size, (long)fileId, (System.IntPtr[])params2, 
          (System.IntPtr[])security, (System.IntPtr[])ea, 
          (int[])requestFlags);
        cmd_values[1] = ((bool[])eof)[0] ? (System.IntPtr)1 : System.IntPtr.Zero;
        cmd_lens[2] = U(((string[])fileName)[0], cmd_values[2], 
          cmd_lens[2]);
        System.Runtime.InteropServices.Marshal.WriteInt64(cmd_values[3], 
          ((long[])fileIndex)[0]);
        System.Runtime.InteropServices.Marshal.WriteInt64(cmd_values[4], 
          ((long[])size)[0]);
        cmd_values[6] = ((System.IntPtr[])params2)[0];
        cmd_values[7] = ((System.IntPtr[])security)[0];
        cmd_values[8] = ((System.IntPtr[])ea)[0];
        cmd_values[9] = (System.IntPtr)((int[])requestFlags)[0];

        break;
      }
      // Error report: the code from slot 0 and the message from slot 1 go to FireError, and
      // nothing is written back.
      case 16: {
        int code = (int)cmd_values[0];
        string message = (IsMono() ? 
          System.Runtime.InteropServices.Marshal.PtrToStringAnsi(cmd_values[1]):
          System.Runtime.InteropServices.Marshal.PtrToStringUni(cmd_values[1]));
        obj.events.FireError((int)code, (string)message);

        break;
      }
      // security is passed by value, and only requestFlags returns, to slot 2.
      case 17: {
        string FileName = (IsMono() ? 
          System.Runtime.InteropServices.Marshal.PtrToStringAnsi(cmd_values[0]):
          System.Runtime.InteropServices.Marshal.PtrToStringUni(cmd_values[0]));
        System.IntPtr security = cmd_values[1];
        int[] requestFlags = new int[1]{(int)cmd_values[2]};
        obj.events.FireFlushFile((string)FileName, security, (int[])requestFlags);
        cmd_values[2] = (System.IntPtr)((int[])requestFlags)[0];

        break;
      }
      // Control request with raw buffers. The handler gets the input and output buffer pointers
      // with their lengths and may write into the output buffer directly. bytesReturned, params2
      // and requestFlags are the only values copied back to slots.
      case 18: {
        string fileName = (IsMono() ? 
          System.Runtime.InteropServices.Marshal.PtrToStringAnsi(cmd_values[0]):
          System.Runtime.InteropServices.Marshal.PtrToStringUni(cmd_values[0]));
        int fsControlCode = (int)cmd_values[1];
        System.IntPtr inputBuffer = (cmd_values[2].ToInt64()==0)?
          (System.IntPtr.Zero):(new System.IntPtr(cmd_values[2].ToInt64()));
        int inputBufferLen = (int)cmd_values[3];
        System.IntPtr outputBuffer = (cmd_values[4].ToInt64()==0)?
          (System.IntPtr.Zero):(new System.IntPtr(cmd_values[4].ToInt64()));
        int outputBufferLen = (int)cmd_values[5];
        int[] bytesReturned = new int[1]{(int)cmd_values[6]};
        System.IntPtr[] params2;
        params2 = new System.IntPtr[1] { cmd_values[7]
        };
        int[] requestFlags = new int[1]{(int)cmd_values[8]};
        obj.events.FireFsctl((string)fileName, (int)fsControlCode, inputBuffer, 
          inputBufferLen, outputBuffer, outputBufferLen, (int[])bytesReturned, 
          (System.IntPtr[])params2, (int[])requestFlags);
        cmd_values[6] = (System.IntPtr)((int[])bytesReturned)[0];
        cmd_values[7] = ((System.IntPtr[])params2)[0];
        cmd_values[8] = (System.IntPtr)((int[])requestFlags)[0];

        break;
      }
      // Three 64-bit values, each read and written back through the pointer in its own slot;
      // requestFlags is the int slot 3.
      case 19: {
        long[] controlFlags = new long[1]{(
          System.Runtime.InteropServices.Marshal.ReadInt64(cmd_values[0]))};
        long[] defaultLimit = new long[1]{(
          System.Runtime.InteropServices.Marshal.ReadInt64(cmd_values[1]))};
        long[] defaultThreshold = new long[1]{(
          System.Runtime.InteropServices.Marshal.ReadInt64(cmd_values[2]))};
        int[] requestFlags = new int[1]{(int)cmd_values[3]};
        obj.events.FireGetDefaultQuotaInfo((long[])controlFlags, 
          (long[])defaultLimit, (long[])defaultThreshold, (int[])requestFlags);
        System.Runtime.InteropServices.Marshal.WriteInt64(cmd_values[0], 
          ((long[])controlFlags)[0]);
        System.Runtime.InteropServices.Marshal.WriteInt64(cmd_values[1], 
          ((long[])defaultLimit)[0]);
        System.Runtime.InteropServices.Marshal.WriteInt64(cmd_values[2], 
          ((long[])defaultThreshold)[0]);
        cmd_values[3] = (System.IntPtr)((int[])requestFlags)[0];

        break;
      }
      // File information over 14 slots. directory goes back as 1 or 0, and the four times pass
      // through FromFileTimeUtc and return through ToFileTime. The four 64-bit values are written
      // through their pointers, headerFlags returns as the int slot 10, and both strings go
      // through U with their buffer lengths.
      case 20: {
        string FileName = (IsMono() ? 
          System.Runtime.InteropServices.Marshal.PtrToStringAnsi(cmd_values[0]):
          System.Runtime.InteropServices.Marshal.PtrToStringUni(cmd_values[0]));
        bool[] directory = new bool[1]{(cmd_values[1] != System.IntPtr.Zero)};
        System.DateTime[] creationTime = new System.DateTime[1]{(System.DateTime.FromFileTimeUtc(
          System.Runtime.InteropServices.Marshal.ReadInt64(cmd_values[2])))};
        System.DateTime[] lastAccessTime = new System.DateTime[1]{(System.DateTime.FromFileTimeUtc(
          System.Runtime.InteropServices.Marshal.ReadInt64(cmd_values[3])))};
        System.DateTime[] lastWriteTime = new System.DateTime[1]{(System.DateTime.FromFileTimeUtc(
          System.Runtime.InteropServices.Marshal.ReadInt64(cmd_values[4])))};
        System.DateTime[] changeTime = new System.DateTime[1]{(System.DateTime.FromFileTimeUtc(
          System.Runtime.InteropServices.Marshal.ReadInt64(cmd_values[5])))};
        long[] size = new long[1]{(System.Runtime.InteropServices.Marshal.ReadInt64(cmd_values[6]))};
        long[] allocationSize = new long[1]{(
          System.Runtime.InteropServices.Marshal.ReadInt64(cmd_values[7]))};
        long[] fileId = new long[1]{(System.Runtime.InteropServices.Marshal.ReadInt64(cmd_values[8]))};
        long[] attributes = new long[1]{(
          System.Runtime.InteropServices.Marshal.ReadInt64(cmd_values[9]))};
        int[] headerFlags = new int[1]{(int)cmd_values[10]};
        string[] shortFileName = new string[1]{(IsMono() ? 
          System.Runtime.InteropServices.Marshal.PtrToStringAnsi(
          cmd_values[11]):
          System.Runtime.InteropServices.Marshal.PtrToStringUni(
          cmd_values[11]))};
        string[] realFileName = new string[1]{(IsMono() ? 
          System.Runtime.InteropServices.Marshal.PtrToStringAnsi(
          cmd_values[12]):
          System.Runtime.InteropServices.Marshal.PtrToStringUni(
          cmd_values[12]))};
        int[] requestFlags = new int[1]{(int)cmd_values[13]};
        obj.events.FireGetFileInfo((string)FileName, (bool[])directory, 
          (System.DateTime[])creationTime, (System.DateTime[])lastAccessTime, 
          (System.DateTime[])lastWriteTime, (System.DateTime[])changeTime, 
          (long[])size, (long[])allocationSize, (long[])fileId, 
          (long[])attributes, (int[])headerFlags, (string[])shortFileName, 
          (string[])realFileName, (int[])requestFlags);
        cmd_values[1] = ((bool[])directory)[0] ? (System.IntPtr)1 : 
          System.IntPtr.Zero;
        System.Runtime.InteropServices.Marshal.WriteInt64(cmd_values[2], 
          ToFileTime(((System.DateTime[])creationTime)[0]));
        System.Runtime.InteropServices.Marshal.WriteInt64(cmd_values[3], 
          ToFileTime(((System.DateTime[])lastAccessTime)[0]));
        System.Runtime.InteropServices.Marshal.WriteInt64(cmd_values[4], 
          ToFileTime(((System.DateTime[])lastWriteTime)[0]));
        System.Runtime.InteropServices.Marshal.WriteInt64(cmd_values[5], 
          ToFileTime(((System.DateTime[])changeTime)[0]));
        System.Runtime.InteropServices.Marshal.WriteInt64(cmd_values[6], 
          ((long[])size)[0]);
        System.Runtime.InteropServices.Marshal.WriteInt64(cmd_values[7], 
          ((long[])allocationSize)[0]);
        System.Runtime.InteropServices.Marshal.WriteInt64(cmd_values[8], 
          ((long[])fileId)[0]);
        System.Runtime.InteropServices.Marshal.WriteInt64(cmd_values[9], 
          ((long[])attributes)[0]);
        cmd_values[10] = (System.IntPtr)((int[])headerFlags)[0];
        cmd_lens[11] = U(((string[])shortFileName)[0], cmd_values[11], 
          cmd_lens[11]);
        cmd_lens[12] = U(((string[])realFileName)[0], cmd_values[12], 
          cmd_lens[12]);
        cmd_values[13] = (System.IntPtr)((int[])requestFlags)[0];

        break;
      }
      // fileId is input only. FileNameBuf starts with the native buffer's contents and goes back
      // through U with the length in cmd_lens[1].
      case 21: {
        long fileId = System.Runtime.InteropServices.Marshal.ReadInt64(
          cmd_values[0]);
        string[] FileNameBuf = new string[1]{(IsMono() ? 
          System.Runtime.InteropServices.Marshal.PtrToStringAnsi(
          cmd_values[1]):
          System.Runtime.InteropServices.Marshal.PtrToStringUni(
          cmd_values[1]))};
        int[] requestFlags = new int[1]{(int)cmd_values[2]};
        obj.events.FireGetFileNameByFileId((long)fileId, (string[])FileNameBuf, 
          (int[])requestFlags);
        cmd_lens[1] = U(((string[])FileNameBuf)[0], cmd_values[1], 
          cmd_lens[1]);
        cmd_values[2] = (System.IntPtr)((int[])requestFlags)[0];

        break;
      }
      // Security query. Unlike most events, requestFlags here is a 64-bit value read through the
      // pointer in slot 5, and it is not written back. lengthNeeded, params2, outSecurity and
      // bytesReturned return to slots 4, 6, 7 and 8.
      case 22: {
        string FileName = (IsMono() ? 
          System.Runtime.InteropServices.Marshal.PtrToStringAnsi(cmd_values[0]):
          System.Runtime.InteropServices.Marshal.PtrToStringUni(cmd_values[0]));
        int requestedInformation = (int)cmd_values[1];
        System.IntPtr security = (cmd_values[2].ToInt64()==0)?
          (System.IntPtr.Zero):(new System.IntPtr(cmd_values[2].ToInt64()));
        int securityLength = (int)cmd_values[3];
        int[] lengthNeeded = new int[1]{(int)cmd_values[4]};
        long requestFlags = System.Runtime.InteropServices.Marshal.ReadInt64(
          cmd_values[5]);
        System.IntPtr[] params2;
        params2 = new System.IntPtr[1] { cmd_values[6]
        };
        System.IntPtr[] outSecurity;
        outSecurity = new System.IntPtr[1] { cmd_values[7]
        };
        int[] bytesReturned = new int[1]{(int)cmd_values[8]};
        obj.events.FireGetFileSecurity((string)FileName, (int)requestedInformation, 
          (System.IntPtr)security, (int)securityLength, (int[])lengthNeeded, 
          (long)requestFlags, (System.IntPtr[])params2, 
          (System.IntPtr[])outSecurity, (int[])bytesReturned);
        cmd_values[4] = (System.IntPtr)((int[])lengthNeeded)[0];
        cmd_values[6] = ((System.IntPtr[])params2)[0];
        cmd_values[7] = ((System.IntPtr[])outSecurity)[0];
        cmd_values[8] = (System.IntPtr)((int[])bytesReturned)[0];

        break;
      }
      // Reparse query, shaped like case 22: requestFlags is read through a pointer and is input
      // only, while the buffer length in slot 2 is in/out.
      case 23: {
        string FileName = (IsMono() ? 
          System.Runtime.InteropServices.Marshal.PtrToStringAnsi(cmd_values[0]):
          System.Runtime.InteropServices.Marshal.PtrToStringUni(cmd_values[0]));
        System.IntPtr reparseBufferPtr = (cmd_values[1].ToInt64()==0)?
          (System.IntPtr.Zero):(new System.IntPtr(cmd_values[1].ToInt64()));
        int[] reparseBufferLenPtr = new int[1]{(int)cmd_values[2]};
        long requestFlags = System.Runtime.InteropServices.Marshal.ReadInt64(
          cmd_values[3]);
        System.IntPtr[] params2;
        params2 = new System.IntPtr[1] { cmd_values[4]
        };
        System.IntPtr[] outReparseDefinition;
        outReparseDefinition = new System.IntPtr[1] { cmd_values[5]
        };
        int[] bytesReturned = new int[1]{(int)cmd_values[6]};
        obj.events.FireGetReparsePoint((string)FileName, (System.IntPtr)reparseBufferPtr,
          (int[])reparseBufferLenPtr, (long)requestFlags, 
          (System.IntPtr[])params2, (System.IntPtr[])outReparseDefinition, 
          (int[])bytesReturned);
        cmd_values[2] = (System.IntPtr)((int[])reparseBufferLenPtr)[0];
        cmd_values[4] = ((System.IntPtr[])params2)[0];
        cmd_values[5] = ((System.IntPtr[])outReparseDefinition)[0];
        cmd_values[6] = (System.IntPtr)((int[])bytesReturned)[0];

        break;
      }
      // Both ints are in/out through slots 0 and 1.
      case 24: {
        int[] targetFsId = new int[1]{(int)cmd_values[0]};
        int[] requestFlags = new int[1]{(int)cmd_values[1]};
        obj.events.FireGetVolumeId((int[])targetFsId, (int[])requestFlags);
        cmd_values[0] = (System.IntPtr)((int[])targetFsId)[0];
        cmd_values[1] = (System.IntPtr)((int[])requestFlags)[0];

        break;
      }
      // The label buffer's contents go to the handler, and the handler's string goes back through
      // U with the buffer length in cmd_lens[0].
      case 25: {
        string[] targetFsLabel = new string[1]{(IsMono() ? 
          System.Runtime.InteropServices.Marshal.PtrToStringAnsi(
          cmd_values[0]):
          System.Runtime.InteropServices.Marshal.PtrToStringUni(
          cmd_values[0]))};
        int[] requestFlags = new int[1]{(int)cmd_values[1]};
        obj.events.FireGetVolumeLabel((string[])targetFsLabel, (int[])requestFlags);
        cmd_lens[0] = U(((string[])targetFsLabel)[0], cmd_values[0], 
          cmd_lens[0]);
        cmd_values[1] = (System.IntPtr)((int[])requestFlags)[0];

        break;
      }
      // Both object-id buffers are passed by address along with objectIdLen; only requestFlags is
      // written back.
      case 26: {
        System.IntPtr objectIdPointer = (cmd_values[0].ToInt64()==0)?
          (System.IntPtr.Zero):(new System.IntPtr(cmd_values[0].ToInt64()));
        int requestedInformation = (int)cmd_values[1];
        System.IntPtr objectId = (cmd_values[2].ToInt64()==0)?
          (System.IntPtr.Zero):(new System.IntPtr(cmd_values[2].ToInt64()));
        int objectIdLen = (int)cmd_values[3];
        int[] requestFlags = new int[1]{(int)cmd_values[4]};
        obj.events.FireGetVolumeObjectId((System.IntPtr)objectIdPointer, 
          (int)requestedInformation, (System.IntPtr)objectId, (int)objectIdLen, 
          (int[])requestFlags);
        cmd_values[4] = (System.IntPtr)((int[])requestFlags)[0];

        break;
      }
      // maximumUnits and freeUnits are read and written through the pointers in slots 0 and 1.
      case 27: {
        long[] maximumUnits = new long[1]{(
          System.Runtime.InteropServices.Marshal.ReadInt64(cmd_values[0]))};
        long[] freeUnits = new long[1]{(System.Runtime.InteropServices.Marshal.ReadInt64(cmd_values[1]))};
        int[] requestFlags = new int[1]{(int)cmd_values[2]};
        obj.events.FireGetVolumeSize((long[])maximumUnits, (long[])freeUnits, 
          (int[])requestFlags);
        System.Runtime.InteropServices.Marshal.WriteInt64(cmd_values[0], 
          ((long[])maximumUnits)[0]);
        System.Runtime.InteropServices.Marshal.WriteInt64(cmd_values[1], 
          ((long[])freeUnits)[0]);
        cmd_values[2] = (System.IntPtr)((int[])requestFlags)[0];

        break;
      }
      // Same raw-buffer pattern as case 18, without params2: the count goes back to slot 6 and the
      // flags to slot 7.
      case 28: {
        string FileName = (IsMono() ? 
          System.Runtime.InteropServices.Marshal.PtrToStringAnsi(cmd_values[0]):
          System.Runtime.InteropServices.Marshal.PtrToStringUni(cmd_values[0]));
        int ioControlCode = (int)cmd_values[1];
        System.IntPtr inBuffer = (cmd_values[2].ToInt64()==0)?
          (System.IntPtr.Zero):(new System.IntPtr(cmd_values[2].ToInt64()));
        int inBufferLen = (int)cmd_values[3];
        System.IntPtr outBuffer = (cmd_values[4].ToInt64()==0)?
          (System.IntPtr.Zero):(new System.IntPtr(cmd_values[4].ToInt64()));
        int outBufferLen = (int)cmd_values[5];
        int[] btesReturned = new int[1]{(int)cmd_values[6]};
        int[] requestFlags = new int[1]{(int)cmd_values[7]};
        obj.events.FireIoctl((string)FileName, (int)ioControlCode, 
          (System.IntPtr)inBuffer, (int)inBufferLen, (System.IntPtr)outBuffer, 
          (int)outBufferLen, (int[])btesReturned, (int[])requestFlags);
        cmd_values[6] = (System.IntPtr)((int[])btesReturned)[0];
        cmd_values[7] = (System.IntPtr)((int[])requestFlags)[0];

        break;
      }
      // isEmpty starts from the incoming slot 1 and goes back there as 1 or 0.
      case 29: {
        string FileName = (IsMono() ? 
          System.Runtime.InteropServices.Marshal.PtrToStringAnsi(cmd_values[0]):
          System.Runtime.InteropServices.Marshal.PtrToStringUni(cmd_values[0]));
        bool[] isEmpty = new bool[1]{(cmd_values[1] != System.IntPtr.Zero)};
        System.IntPtr[] params2;
        params2 = new System.IntPtr[1] { cmd_values[2]
        };
        int[] requestFlags = new int[1]{(int)cmd_values[3]};
        obj.events.FireIsDirectoryEmpty((string)FileName, (bool[])isEmpty, 
          (System.IntPtr[])params2, (int[])requestFlags);
        cmd_values[1] = (((bool[])isEmpty)[0] ? (System.IntPtr)1 : 
          System.IntPtr.Zero);
        cmd_values[2] = ((System.IntPtr[])params2)[0];
        cmd_values[3] = (System.IntPtr)((int[])requestFlags)[0];

        break;
      }
      // Lock range: offset, count and key are read through pointers, exclusively and
      // failImmediately are bool slots, and none of them is written back.
      case 30: {
        string FileName = (IsMono() ? 
          System.Runtime.InteropServices.Marshal.PtrToStringAnsi(cmd_values[0]):
          System.Runtime.InteropServices.Marshal.PtrToStringUni(cmd_values[0]));
        long offset = System.Runtime.InteropServices.Marshal.ReadInt64(
          cmd_values[1]);
        long count = System.Runtime.InteropServices.Marshal.ReadInt64(
          cmd_values[2]);
        bool exclusively = (cmd_values[3] != System.IntPtr.Zero);
        bool failImmediately = (cmd_values[4] != System.IntPtr.Zero);
        long key = System.Runtime.InteropServices.Marshal.ReadInt64(cmd_values[5]);
        System.IntPtr[] params2;
        params2 = new System.IntPtr[1] { cmd_values[6]
        };
        System.IntPtr[] dataExtents;
        dataExtents = new System.IntPtr[1] { cmd_values[7]
        };
        int[] requestFlags = new int[1]{(int)cmd_values[8]};
        obj.events.FireLockFile((string)FileName, (long)offset, (long)count, 
          (bool)exclusively, (bool)failImmediately, (long)key, 
          (System.IntPtr[])params2, (System.IntPtr[])dataExtents, 
          (int[])requestFlags);
        cmd_values[6] = ((System.IntPtr[])params2)[0];
        cmd_values[7] = ((System.IntPtr[])dataExtents)[0];
        cmd_values[8] = (System.IntPtr)((int[])requestFlags)[0];

        break;
      }
      // mountStatus is in/out through slot 0; case 49 handles unmount the same way.
      case 31: {
        int[] mountStatus = new int[1]{(int)cmd_values[0]};
        obj.events.FireMount((int[])mountStatus);
        cmd_values[0] = (System.IntPtr)((int[])mountStatus)[0];

        break;
      }
      // 14 slots. name, priority, fileOffset, length, bufferPointer, offsetToken and fileTime are
      // inputs. actualOffset returns through its pointer; returnedLength, timeToLive and
      // returnStatus are int slots; params2, outOffsetData and requestFlags follow them.
      case 32: {
        string FileName = (IsMono() ? 
          System.Runtime.InteropServices.Marshal.PtrToStringAnsi(cmd_values[0]):
          System.Runtime.InteropServices.Marshal.PtrToStringUni(cmd_values[0]));
        int priority = (int)cmd_values[1];
        long fileOffset = System.Runtime.InteropServices.Marshal.ReadInt64(
          cmd_values[2]);
        long length = System.Runtime.InteropServices.Marshal.ReadInt64(
          cmd_values[3]);
        long[] actualOffset = new long[1]{(
          System.Runtime.InteropServices.Marshal.ReadInt64(cmd_values[4]))};
        int[] returnedLength = new int[1]{(int)cmd_values[5]};
        System.IntPtr bufferPointer = (cmd_values[6].ToInt64()==0)?
          (System.IntPtr.Zero):(new System.IntPtr(cmd_values[6].ToInt64()));
        long offsetToken = System.Runtime.InteropServices.Marshal.ReadInt64(
          cmd_values[7]);
        int[] timeToLive = new int[1]{(int)cmd_values[8]};
        int[] returnStatus = new int[1]{(int)cmd_values[9]};
        long fileTime = System.Runtime.InteropServices.Marshal.ReadInt64(
          cmd_values[10]);
        System.IntPtr[] params2;
        params2 = new System.IntPtr[1] { cmd_values[11]
        };
        System.IntPtr[] outOffsetData;
        outOffsetData = new System.IntPtr[1] { cmd_values[12]
        };
        int[] requestFlags = new int[1]{(int)cmd_values[13]};
        obj.events.FireOffloadReadFile((string)FileName, (int)priority, 
          (long)fileOffset, (long)length, (long[])actualOffset, 
          (int[])returnedLength, (System.IntPtr)bufferPointer, 
          (long)offsetToken, (int[])timeToLive, (int[])returnStatus, 
          (long)fileTime, (System.IntPtr[])params2, 
          (System.IntPtr[])outOffsetData, (int[])requestFlags);
        System.Runtime.InteropServices.Marshal.WriteInt64(cmd_values[4], 
          ((long[])actualOffset)[0]);
        cmd_values[5] = (System.IntPtr)((int[])returnedLength)[0];
        cmd_values[8] = (System.IntPtr)((int[])timeToLive)[0];
        cmd_values[9] = (System.IntPtr)((int[])returnStatus)[0];
        cmd_values[11] = ((System.IntPtr[])params2)[0];
        cmd_values[12] = ((System.IntPtr[])outOffsetData)[0];
        cmd_values[13] = (System.IntPtr)((int[])requestFlags)[0];

        break;
      }
      // 13 slots, shaped like case 32 but with a 64-bit count read and written through slot 4 and
      // without returnStatus.
      case 33: {
        string FileName = (IsMono() ? 
          System.Runtime.InteropServices.Marshal.PtrToStringAnsi(cmd_values[0]):
          System.Runtime.InteropServices.Marshal.PtrToStringUni(cmd_values[0]));
        long fileOffset = System.Runtime.InteropServices.Marshal.ReadInt64(
          cmd_values[1]);
        long length = System.Runtime.InteropServices.Marshal.ReadInt64(
          cmd_values[2]);
        long wrFileOffset = System.Runtime.InteropServices.Marshal.ReadInt64(
          cmd_values[3]);
        long[] count = new long[1]{(System.Runtime.InteropServices.Marshal.ReadInt64(cmd_values[4]))};
        int priority = (int)cmd_values[5];
        System.IntPtr bufferPointer = (cmd_values[6].ToInt64()==0)?
          (System.IntPtr.Zero):(new System.IntPtr(cmd_values[6].ToInt64()));
        long offsetToken = System.Runtime.InteropServices.Marshal.ReadInt64(
          cmd_values[7]);
        int[] timeToLive = new int[1]{(int)cmd_values[8]};
        long fileTime = System.Runtime.InteropServices.Marshal.ReadInt64(
          cmd_values[9]);
        System.IntPtr[] params2;
        params2 = new System.IntPtr[1] { cmd_values[10]
        };
        System.IntPtr[] inOffsetData;
        inOffsetData = new System.IntPtr[1] { cmd_values[11]
        };
        int[] requestFlags = new int[1]{(int)cmd_values[12]};
        obj.events.FireOffloadWriteFile((string)FileName, (long)fileOffset, 
          (long)length, (long)wrFileOffset, (long[])count, (int)priority, 
          (System.IntPtr)bufferPointer, (long)offsetToken, (int[])timeToLive, 
          (long)fileTime, (System.IntPtr[])params2, (System.IntPtr[])inOffsetData,
          (int[])requestFlags);
        System.Runtime.InteropServices.Marshal.WriteInt64(cmd_values[4], 
          ((long[])count)[0]);
        cmd_values[8] = (System.IntPtr)((int[])timeToLive)[0];
        cmd_values[10] = ((System.IntPtr[])params2)[0];
        cmd_values[11] = ((System.IntPtr[])inOffsetData)[0];
        cmd_values[12] = (System.IntPtr)((int[])requestFlags)[0];

        break;
      }
      // Same layout and write-back as case 8; only the sink method differs.
      case 34: {
        string FileName = (IsMono() ? 
          System.Runtime.InteropServices.Marshal.PtrToStringAnsi(cmd_values[0]):
          System.Runtime.InteropServices.Marshal.PtrToStringUni(cmd_values[0]));
        int shareMode = (int)cmd_values[1];
        int access = (int)cmd_values[2];
        int disposition = (int)cmd_values[3];
        int createOptions = (int)cmd_values[4];
        int fileAttributes = (int)cmd_values[5];
        long allocationSize = System.Runtime.InteropServices.Marshal.ReadInt64(
          cmd_values[6]);
        long creationTime = System.Runtime.InteropServices.Marshal.ReadInt64(
          cmd_values[7]);
        System.IntPtr[] security;
        security = new System.IntPtr[1] { cmd_values[8]
        };
        System.IntPtr[] extraCreateParams;
        extraCreateParams = new System.IntPtr[1] { cmd_values[9]
        };
        int[] requestFlags = new int[1]{(int)cmd_values[10]};
        obj.events.FireOpenFile((string)FileName, (int)shareMode, (int)access, 
          (int)disposition, (int)createOptions, (int)fileAttributes, 
          (long)allocationSize, (long)creationTime, (System.IntPtr[])security, 
          (System.IntPtr[])extraCreateParams, (int[])requestFlags);
        cmd_values[8] = ((System.IntPtr[])security)[0];
        cmd_values[9] = ((System.IntPtr[])extraCreateParams)[0];
        cmd_values[10] = (System.IntPtr)((int[])requestFlags)[0];

        break;
      }
      // Quota query. firstEntry is an in/out bool slot, and fileSystemSidId, sidStartOffset and
      // nextEntryOffset are in/out through pointers. control and sidList are buffer addresses, and
      // the two lengths are input only.
      case 35: {
        System.IntPtr control = (cmd_values[0].ToInt64()==0)?
          (System.IntPtr.Zero):(new System.IntPtr(cmd_values[0].ToInt64()));
        int quotaEntryCount = (int)cmd_values[1];
        int sidListLength = (int)cmd_values[2];
        bool[] firstEntry = new bool[1]{(cmd_values[3] != System.IntPtr.Zero)};
        long[] fileSystemSidId = new long[1]{(
          System.Runtime.InteropServices.Marshal.ReadInt64(cmd_values[4]))};
        long[] sidStartOffset = new long[1]{(
          System.Runtime.InteropServices.Marshal.ReadInt64(cmd_values[5]))};
        long[] nextEntryOffset = new long[1]{(
          System.Runtime.InteropServices.Marshal.ReadInt64(cmd_values[6]))};
        System.IntPtr sidList = (cmd_values[7].ToInt64()==0)?
          (System.IntPtr.Zero):(new System.IntPtr(cmd_values[7].ToInt64()));
        int sidListLen = (int)cmd_values[8];
        System.IntPtr[] params2;
        params2 = new System.IntPtr[1] { cmd_values[9]
        };
        int[] requestFlags = new int[1]{(int)cmd_values[10]};
        obj.events.FireQueryQuotas((System.IntPtr)control, (int)quotaEntryCount, 
          (int)sidListLength, (bool[])firstEntry, (long[])fileSystemSidId, 
          (long[])sidStartOffset, (long[])nextEntryOffset, (System.IntPtr)sidList,
          (int)sidListLen, (System.IntPtr[])params2, (int[])requestFlags);
        cmd_values[3] = ((bool[])firstEntry)[0] ? (System.IntPtr)1 : 
          System.IntPtr.Zero;
        System.Runtime.InteropServices.Marshal.WriteInt64(cmd_values[4], 
          ((long[])fileSystemSidId)[0]);
        System.Runtime.InteropServices.Marshal.WriteInt64(cmd_values[5], 
          ((long[])sidStartOffset)[0]);
        System.Runtime.InteropServices.Marshal.WriteInt64(cmd_values[6], 
          ((long[])nextEntryOffset)[0]);
        cmd_values[9] = ((System.IntPtr[])params2)[0];
        cmd_values[10] = (System.IntPtr)((int[])requestFlags)[0];

        break;
      }
      // Read request: the handler is given the buffer at bufferPtr together with bytesToRead, and
      // bytesRead[0] is written through the pointer in slot 4 afterwards.
      case 36: {
        string FileName = (IsMono() ? 
          System.Runtime.InteropServices.Marshal.PtrToStringAnsi(cmd_values[0]):
          System.Runtime.InteropServices.Marshal.PtrToStringUni(cmd_values[0]));
        long offset = System.Runtime.InteropServices.Marshal.ReadInt64(
          cmd_values[1]);
        System.IntPtr bufferPtr = (cmd_values[2].ToInt64()==0)?
          (System.IntPtr.Zero):(new System.IntPtr(cmd_values[2].ToInt64()));
        long bytesToRead = System.Runtime.InteropServices.Marshal.ReadInt64(
          cmd_values[3]);
        long[] bytesRead = new long[1]{(System.Runtime.InteropServices.Marshal.ReadInt64(
          cmd_values[4]))};
        long key = System.Runtime.InteropServices.Marshal.ReadInt64(cmd_values[5]);
        System.IntPtr[] params2;
        params2 = new System.IntPtr[1] { cmd_values[6]
        };
        System.IntPtr[] dataExtents;
        dataExtents = new System.IntPtr[1] { cmd_values[7]
        };
        int[] requestFlags = new int[1]{(int)cmd_values[8]};
        obj.events.FireReadFile((string)FileName, (long)offset, 
          (System.IntPtr)bufferPtr, (long)bytesToRead, (long[])bytesRead, 
          (long)key, (System.IntPtr[])params2, (System.IntPtr[])dataExtents,
          (int[])requestFlags);
        System.Runtime.InteropServices.Marshal.WriteInt64(cmd_values[4], 
          ((long[])bytesRead)[0]);
        cmd_values[6] = ((System.IntPtr[])params2)[0];
        cmd_values[7] = ((System.IntPtr[])dataExtents)[0];
        cmd_values[8] = (System.IntPtr)((int[])requestFlags)[0];

        break;
      }
      // Both names are input only; params2 and requestFlags return to slots 2 and 3.
      case 37: {
        string FileName = (IsMono() ? 
          System.Runtime.InteropServices.Marshal.PtrToStringAnsi(cmd_values[0]):
          System.Runtime.InteropServices.Marshal.PtrToStringUni(cmd_values[0]));
        string fullTargetName = (IsMono() ? 
          System.Runtime.InteropServices.Marshal.PtrToStringAnsi(cmd_values[1]):
          System.Runtime.InteropServices.Marshal.PtrToStringUni(cmd_values[1]));
        System.IntPtr[] params2;
        params2 = new System.IntPtr[1] { cmd_values[2]
        };
        int[] requestFlags = new int[1]{(int)cmd_values[3]};
        obj.events.FireRenameOrMoveFile((string)FileName, (string)fullTargetName, 
          (System.IntPtr[])params2, (int[])requestFlags);
        cmd_values[2] = ((System.IntPtr[])params2)[0];
        cmd_values[3] = (System.IntPtr)((int[])requestFlags)[0];

        break;
      }
      // requestedLength and fileId are read through pointers and are not returned.
      case 38: {
        string FileName = (IsMono() ? 
          System.Runtime.InteropServices.Marshal.PtrToStringAnsi(cmd_values[0]):
          System.Runtime.InteropServices.Marshal.PtrToStringUni(cmd_values[0]));
        long fileId = System.Runtime.InteropServices.Marshal.ReadInt64(
          cmd_values[1]);
        long requestedLength = System.Runtime.InteropServices.Marshal.ReadInt64(
          cmd_values[2]);
        System.IntPtr[] params2;
        params2 = new System.IntPtr[1] { cmd_values[3]
        };
        System.IntPtr[] dataExtents;
        dataExtents = new System.IntPtr[1] { cmd_values[4]
        };
        int[] requestFlags = new int[1]{(int)cmd_values[5]};
        obj.events.FireSetAllocationSize((string)FileName, (long)fileId, 
          (long)requestedLength, (System.IntPtr[])params2, 
          (System.IntPtr[])dataExtents, (int[])requestFlags);
        cmd_values[3] = ((System.IntPtr[])params2)[0];
        cmd_values[4] = ((System.IntPtr[])dataExtents)[0];
        cmd_values[5] = (System.IntPtr)((int[])requestFlags)[0];

        break;
      }
      // All three 64-bit values are input only, and only requestFlags returns.
      case 39: {
        long controlFlags = System.Runtime.InteropServices.Marshal.ReadInt64(
          cmd_values[0]);
        long defaultLimit = System.Runtime.InteropServices.Marshal.ReadInt64(
          cmd_values[1]);
        long defaultThreshold = System.Runtime.InteropServices.Marshal.ReadInt64(
          cmd_values[2]);
        int[] requestFlags = new int[1]{(int)cmd_values[3]};
        obj.events.FireSetDefaultQuotaInfo((long)controlFlags, (long)defaultLimit, 
          (long)defaultThreshold, (int[])requestFlags);
        cmd_values[3] = (System.IntPtr)((int[])requestFlags)[0];

        break;
      }
      // Here the times are input only and arrive as Utc DateTimes. FileAttributeFlags is an int
      // slot, while FileAttributeMask is a 64-bit value read through a pointer.
      case 40: {
        string FileName = (IsMono() ? 
          System.Runtime.InteropServices.Marshal.PtrToStringAnsi(cmd_values[0]):
          System.Runtime.InteropServices.Marshal.PtrToStringUni(cmd_values[0]));
        System.DateTime CreationTime = (System.DateTime.FromFileTimeUtc(
          System.Runtime.InteropServices.Marshal.ReadInt64(cmd_values[1])));
        System.DateTime LastAccessTime = (System.DateTime.FromFileTimeUtc(
          System.Runtime.InteropServices.Marshal.ReadInt64(cmd_values[2])));
        System.DateTime LastWriteTime = (System.DateTime.FromFileTimeUtc(
          System.Runtime.InteropServices.Marshal.ReadInt64(cmd_values[3])));
        System.DateTime ChangeTime = (System.DateTime.FromFileTimeUtc(
          System.Runtime.InteropServices.Marshal.ReadInt64(cmd_values[4])));
        int FileAttributeFlags = (int)cmd_values[5];
        long FileAttributeMask = System.Runtime.InteropServices.Marshal.ReadInt64(
          cmd_values[6]);
        System.IntPtr[] params2;
        params2 = new System.IntPtr[1] { cmd_values[7]
        };
        System.IntPtr[] outputAttributes;
        outputAttributes = new System.IntPtr[1] { cmd_values[8]
        };
        int[] requestFlags = new int[1]{(int)cmd_values[9]};
        obj.events.FireSetFileAttributes((string)FileName, (System.DateTime)CreationTime,
          (System.DateTime)LastAccessTime, (System.DateTime)LastWriteTime, 
          (System.DateTime)ChangeTime, (int)FileAttributeFlags, 
          (long)FileAttributeMask, (System.IntPtr[])params2, 
          (System.IntPtr[])outputAttributes, (int[])requestFlags);
        cmd_values[7] = ((System.IntPtr[])params2)[0];
        cmd_values[8] = ((System.IntPtr[])outputAttributes)[0];
        cmd_values[9] = (System.IntPtr)((int[])requestFlags)[0];

        break;
      }
      // As in case 22, requestFlags is a 64-bit value read through a pointer and is input only;
      // lastError in slot 7 is the in/out int.
      case 41: {
        string FileName = (IsMono() ? 
          System.Runtime.InteropServices.Marshal.PtrToStringAnsi(cmd_values[0]):
          System.Runtime.InteropServices.Marshal.PtrToStringUni(cmd_values[0]));
        int securityInformation = (int)cmd_values[1];
        System.IntPtr security = (cmd_values[2].ToInt64()==0)?
          (System.IntPtr.Zero):(new System.IntPtr(cmd_values[2].ToInt64()));
        int securityLength = (int)cmd_values[3];
        long requestFlags = System.Runtime.InteropServices.Marshal.ReadInt64(
          cmd_values[4]);
        System.IntPtr[] params2;
        params2 = new System.IntPtr[1] { cmd_values[5]
        };
        System.IntPtr[] outSecurity;
        outSecurity = new System.IntPtr[1] { cmd_values[6]
        };
        int[] lastError = new int[1]{(int)cmd_values[7]};
        obj.events.FireSetFileSecurity((string)FileName, (int)securityInformation, 
          (System.IntPtr)security, (int)securityLength, (long)requestFlags, 
          (System.IntPtr[])params2, (System.IntPtr[])outSecurity, 
          (int[])lastError);
        cmd_values[5] = ((System.IntPtr[])params2)[0];
        cmd_values[6] = ((System.IntPtr[])outSecurity)[0];
        cmd_values[7] = (System.IntPtr)((int[])lastError)[0];

        break;
      }
      // newFileSize and fileId are read through pointers and are not returned.
      case 42: {
        string FileName = (IsMono() ? 
          System.Runtime.InteropServices.Marshal.PtrToStringAnsi(cmd_values[0]):
          System.Runtime.InteropServices.Marshal.PtrToStringUni(cmd_values[0]));
        long fileId = System.Runtime.InteropServices.Marshal.ReadInt64(
          cmd_values[1]);
        long newFileSize = System.Runtime.InteropServices.Marshal.ReadInt64(
          cmd_values[2]);
        System.IntPtr[] params2;
        params2 = new System.IntPtr[1] { cmd_values[3]
        };
        System.IntPtr[] dataExtents;
        dataExtents = new System.IntPtr[1] { cmd_values[4]
        };
        int[] requestFlags = new int[1]{(int)cmd_values[5]};
        obj.events.FireSetFileSize((string)FileName, (long)fileId, (long)newFileSize,
          (System.IntPtr[])params2, (System.IntPtr[])dataExtents, 
          (int[])requestFlags);
        cmd_values[3] = ((System.IntPtr[])params2)[0];
        cmd_values[4] = ((System.IntPtr[])dataExtents)[0];
        cmd_values[5] = (System.IntPtr)((int[])requestFlags)[0];

        break;
      }
      // firstEntry is input and setAsIs is in/out as 1 or 0. changeTime, threshold and limit are
      // read through pointers and are not returned.
      case 43: {
        System.IntPtr control = (cmd_values[0].ToInt64()==0)?
          (System.IntPtr.Zero):(new System.IntPtr(cmd_values[0].ToInt64()));
        int quotaEntryCount = (int)cmd_values[1];
        bool firstEntry = (cmd_values[2] != System.IntPtr.Zero);
        bool[] setAsIs = new bool[1]{(cmd_values[3] != System.IntPtr.Zero)};
        long changeTime = System.Runtime.InteropServices.Marshal.ReadInt64(
          cmd_values[4]);
        long threshold = System.Runtime.InteropServices.Marshal.ReadInt64(
          cmd_values[5]);
        long limit = System.Runtime.InteropServices.Marshal.ReadInt64(cmd_values[6]);
        System.IntPtr[] params2;
        params2 = new System.IntPtr[1] { cmd_values[7]
        };
        int[] requestFlags = new int[1]{(int)cmd_values[8]};
        obj.events.FireSetQuotas((System.IntPtr)control, (int)quotaEntryCount, 
          (bool)firstEntry, (bool[])setAsIs, (long)changeTime, (long)threshold, 
          (long)limit, (System.IntPtr[])params2, (int[])requestFlags);
        cmd_values[3] = ((bool[])setAsIs)[0] ? (System.IntPtr)1 : 
          System.IntPtr.Zero;
        cmd_values[7] = ((System.IntPtr[])params2)[0];
        cmd_values[8] = (System.IntPtr)((int[])requestFlags)[0];

        break;
      }
      // Shaped like case 41, except that slot 1 holds fileId read through a pointer where case 41
      // has an int, and the reparse buffer takes slots 2 and 3.
      case 44: {
        string FileName = (IsMono() ? 
          System.Runtime.InteropServices.Marshal.PtrToStringAnsi(cmd_values[0]):
          System.Runtime.InteropServices.Marshal.PtrToStringUni(cmd_values[0]));
        long fileId = System.Runtime.InteropServices.Marshal.ReadInt64(
          cmd_values[1]);
        System.IntPtr reparseDefinition = (cmd_values[2].ToInt64()==0)?
          (System.IntPtr.Zero):(new System.IntPtr(cmd_values[2].ToInt64()));
        int reparseDefinitionLen = (int)cmd_values[3];
        long requestFlags = System.Runtime.InteropServices.Marshal.ReadInt64(
          cmd_values[4]);
        System.IntPtr[] params2;
        params2 = new System.IntPtr[1] { cmd_values[5]
        };
        System.IntPtr[] outReparseDefinition;
        outReparseDefinition = new System.IntPtr[1] { cmd_values[6]
        };
        int[] lastError = new int[1]{(int)cmd_values[7]};
        obj.events.FireSetReparsePoint((string)FileName, (long)fileId, 
          (System.IntPtr)reparseDefinition, (int)reparseDefinitionLen, 
          (long)requestFlags, (System.IntPtr[])params2, 
          (System.IntPtr[])outReparseDefinition, (int[])lastError);
        cmd_values[5] = ((System.IntPtr[])params2)[0];
        cmd_values[6] = ((System.IntPtr[])outReparseDefinition)[0];
        cmd_values[7] = (System.IntPtr)((int[])lastError)[0];

        break;
      }
      // validDataLength and fileId are read through pointers and are input only.
      case 45: {
        string FileName = (IsMono() ? 
          System.Runtime.InteropServices.Marshal.PtrToStringAnsi(cmd_values[0]):
          System.Runtime.InteropServices.Marshal.PtrToStringUni(cmd_values[0]));
        long fileId = System.Runtime.InteropServices.Marshal.ReadInt64(
          cmd_values[1]);
        long validDataLength = System.Runtime.InteropServices.Marshal.ReadInt64(
          cmd_values[2]);
        System.IntPtr[] params2;
        params2 = new System.IntPtr[1] { cmd_values[3]
        };
        System.IntPtr[] dataExtents;
        dataExtents = new System.IntPtr[1] { cmd_values[4]
        };
        int[] requestFlags = new int[1]{(int)cmd_values[5]};
        obj.events.FireSetValidDataLength((string)FileName, (long)fileId, 
          (long)validDataLength, (System.IntPtr[])params2, 
          (System.IntPtr[])dataExtents, (int[])requestFlags);
        cmd_values[3] = ((System.IntPtr[])params2)[0];
        cmd_values[4] = ((System.IntPtr[])dataExtents)[0];
        cmd_values[5] = (System.IntPtr)((int[])requestFlags)[0];

        break;
      }
      // The new label is input only.
      case 46: {
        string targetFsLabel = (IsMono() ? 
          System.Runtime.InteropServices.Marshal.PtrToStringAnsi(cmd_values[0]):
          System.Runtime.InteropServices.Marshal.PtrToStringUni(cmd_values[0]));
        int[] requestFlags = new int[1]{(int)cmd_values[1]};
        obj.events.FireSetVolumeLabel((string)targetFsLabel, (int[])requestFlags);
        cmd_values[1] = (System.IntPtr)((int[])requestFlags)[0];

        break;
      }
      // Same slots and write-back as case 26.
      case 47: {
        System.IntPtr objectIdPointer = (cmd_values[0].ToInt64()==0)?
          (System.IntPtr.Zero):(new System.IntPtr(cmd_values[0].ToInt64()));
        int requestedInformation = (int)cmd_values[1];
        System.IntPtr objectId = (cmd_values[2].ToInt64()==0)?
          (System.IntPtr.Zero):(new System.IntPtr(cmd_values[2].ToInt64()));
        int objectIdLen = (int)cmd_values[3];
        int[] requestFlags = new int[1]{(int)cmd_values[4]};
        obj.events.FireSetVolumeObjectId((System.IntPtr)objectIdPointer, 
          (int)requestedInformation, (System.IntPtr)objectId, (int)objectIdLen, 
          (int[])requestFlags);
        cmd_values[4] = (System.IntPtr)((int[])requestFlags)[0];

        break;
      }
      // Unlock mirrors case 30 without the two bool flags.
      case 48: {
        string FileName = (IsMono() ? 
          System.Runtime.InteropServices.Marshal.PtrToStringAnsi(cmd_values[0]):
          System.Runtime.InteropServices.Marshal.PtrToStringUni(cmd_values[0]));
        long offset = System.Runtime.InteropServices.Marshal.ReadInt64(
          cmd_values[1]);
        long count = System.Runtime.InteropServices.Marshal.ReadInt64(
          cmd_values[2]);
        long key = System.Runtime.InteropServices.Marshal.ReadInt64(cmd_values[3]);
        System.IntPtr[] params2;
        params2 = new System.IntPtr[1] { cmd_values[4]
        };
        System.IntPtr[] dataExtents;
        dataExtents = new System.IntPtr[1] { cmd_values[5]
        };
        int[] requestFlags = new int[1]{(int)cmd_values[6]};
        obj.events.FireUnlockFile((string)FileName, (long)offset, (long)count, 
          (long)key, (System.IntPtr[])params2, (System.IntPtr[])dataExtents, 
          (int[])requestFlags);
        cmd_values[4] = ((System.IntPtr[])params2)[0];
        cmd_values[5] = ((System.IntPtr[])dataExtents)[0];
        cmd_values[6] = (System.IntPtr)((int[])requestFlags)[0];

        break;
      }
      // mountStatus is in/out through slot 0.
      case 49: {
        int[] mountStatus = new int[1]{(int)cmd_values[0]};
        obj.events.FireUnmount((int[])mountStatus);
        cmd_values[0] = (System.IntPtr)((int[])mountStatus)[0];

        break;
      }
      // workerKind is in/out through slot 0.
      case 50: {
        int[] workerKind = new int[1]{(int)cmd_values[0]};
        obj.events.FireWorkerThreadCreation((int[])workerKind);
        cmd_values[0] = (System.IntPtr)((int[])workerKind)[0];

        break;
      }
      // Takes no arguments and writes nothing back.
      case 51: {
        obj.events.FireWorkerThreadTermination();

        break;
      }
      // Write request: requestBuffer holds requestLength bytes. responseLength is read and written
      // through the pointer in slot 4, and bufferLength is input only.
      case 52: {
        string FileName = (IsMono() ? 
          System.Runtime.InteropServices.Marshal.PtrToStringAnsi(cmd_values[0]):
          System.Runtime.InteropServices.Marshal.PtrToStringUni(cmd_values[0]));
        long fileId = System.Runtime.InteropServices.Marshal.ReadInt64(
          cmd_values[1]);
        System.IntPtr requestBuffer = (cmd_values[2].ToInt64()==0)?
          (System.IntPtr.Zero):(new System.IntPtr(cmd_values[2].ToInt64()));
        long requestLength = System.Runtime.InteropServices.Marshal.ReadInt64(
          cmd_values[3]);
        long[] responseLength = new long[1]{(
          System.Runtime.InteropServices.Marshal.ReadInt64(cmd_values[4]))};
        long bufferLength = System.Runtime.InteropServices.Marshal.ReadInt64(
          cmd_values[5]);
        System.IntPtr[] params2;
        params2 = new System.IntPtr[1] { cmd_values[6]
        };
        System.IntPtr[] dataExtents;
        dataExtents = new System.IntPtr[1] { cmd_values[7]
        };
        int[] requestFlags = new int[1]{(int)cmd_values[8]};
        obj.events.FireWriteFile((string)FileName, (long)fileId, (System.IntPtr)requestBuffer,
          (long)requestLength, (long[])responseLength, (long)bufferLength, 
          (System.IntPtr[])params2, (System.IntPtr[])dataExtents,
          (int[])requestFlags);
        System.Runtime.InteropServices.Marshal.WriteInt64(cmd_values[4], 
          ((long[])responseLength)[0]);
        cmd_values[6] = ((System.IntPtr[])params2)[0];
        cmd_values[7] = ((System.IntPtr[])dataExtents)[0];
        cmd_values[8] = (System.IntPtr)((int[])requestFlags)[0];

        break;
      }
      // Accepted but does nothing, so the callback returns 0 for this id.
      case 505: {

        break;
      }
    }
    } catch(CbfsException ex) {
      // A CbfsException keeps its own code and message in the event error slot.
      obj.SetErrorInfo(ex);
    } catch(System.Exception ex) {
      // Any other exception, including a NullReferenceException from an unknown stream handle, is
      // recorded as code -1 with its message, so no managed exception crosses back into native
      // code.
      obj.SetErrorInfo(new CbfsException(-1, ex.Message));
    } finally {
      // Pairs with BeginThreadAffinity above, on every path through the switch.
      System.Threading.Thread.EndThreadAffinity();
    }
    // Whatever a handler stored with SetErrorInfo during this call becomes the driver's result. The
    // code is cleared before dispatch, so one left from an earlier call is not returned.
    return (int)(obj.GetEventErrorCode(obj.state.s));
  }

  #endregion

  /// <summary>
  /// Returns the BodyName of the encoding for the code page held in int property 2010, or null once
  /// released. Under Mono a stored 0 becomes code page 28591; elsewhere 0 reaches GetEncoding,
  /// which returns the default encoding. An id that GetEncoding rejects makes the catch return null
  /// instead of throwing.
  /// </summary>
  internal unsafe string GetCodePageName() {
    if(state.s == System.IntPtr.Zero) {
      return null;
    }

    int ec;
    object ret_val;
    try {
      ec = GetInt(state.s, 2010, 0, 0, null);
      if(ec==0 && IsMono()) {
        ec = 28591;
      }
      ret_val = System.Text.Encoding.GetEncoding(ec).BodyName;
    }
    catch(System.Exception) {
      ret_val = null;
    }

    return (string)ret_val;
  }
  /// <summary>
  /// Reads property 2011 as ANSI on either runtime, and returns null rather than an empty string
  /// once released.
  /// </summary>
  internal unsafe string GetSecondaryString() {
    if(state.s == System.IntPtr.Zero) {
      return null;
    }

    return System.Runtime.InteropServices.Marshal.PtrToStringAnsi(
      GetStringA(state.s, 2011, 0, 0, null));
  }
  /// <summary>
  /// Writes property 2011 as ANSI. A non-zero result is thrown along with the native last-error
  /// text.
  /// </summary>
  internal void SetSecondaryString(string nValue) {
    if(state.s == System.IntPtr.Zero) {
      return;
    }

    int ec = SetStringA(state.s, 2011, 0, nValue, 0);
    if(ec != 0) { 
      throw new CbfsException(ec, GetLastErrorText(state.s));
    }
  }

  /// <summary>
  /// Property 1 as a plain int, read as 0 once released. Like every getter below, it returns the
  /// raw native result without checking for errors.
  /// </summary>
  internal unsafe int Level() {
    if(state.s == System.IntPtr.Zero) {
      return 0;
    }

    return GetInt(state.s, 1, 0, 0, null);
  }
  /// <summary>
  /// Setter for property 1. Every setter below has the same shape: no-op once released, and a
  /// CbfsException with the result code and last-error text on any non-zero result.
  /// </summary>
  internal void Level(int nFileTransferMode) {
    if(state.s == System.IntPtr.Zero) {
      return;
    }

    int ec = SetInt(state.s, 1, 0, nFileTransferMode, 0);
    if(ec != 0) { 
      throw new CbfsException(ec, GetLastErrorText(state.s));
    }
  }

  /// <summary>
  /// Indexed int property 2; the argument is passed as arrIndex to select the element.
  /// </summary>
  internal unsafe int Mode(int nFileHandle) {
    if(state.s == System.IntPtr.Zero) {
      return 0;
    }

    return GetInt(state.s, 2, nFileHandle, 0, null);
  }
  /// <summary>
  /// Writes the element of property 2 selected by the first argument.
  /// </summary>
  internal void Mode(int nFileHandle, int nFileWriteMode) {
    if(state.s == System.IntPtr.Zero) {
      return;
    }

    int ec = SetInt(state.s, 2, nFileHandle, nFileWriteMode, 0);
    if(ec != 0) { 
      throw new CbfsException(ec, GetLastErrorText(state.s));
    }
  }

  /// <summary>
  /// Indexed bool property 3, read as false once released.
  /// </summary>
  internal unsafe bool Enabled(int nFileHandle) {
    if(state.s == System.IntPtr.Zero) {
      return false;
    }

    return GetBool(state.s, 3, nFileHandle, 0, null);
  }
  internal void Enabled(int nFileHandle, bool nWriteFileInPlace) {
    if(state.s == System.IntPtr.Zero) {
      return;
    }

    int ec = SetBool(state.s, 3, nFileHandle, nWriteFileInPlace, 0);
    if(ec != 0) { 
      throw new CbfsException(ec, GetLastErrorText(state.s));
    }
  }

  /// <summary>
  /// Indexed int property 4; both the getter and the setter select the element by their first
  /// argument.
  /// </summary>
  internal unsafe int Limit(int indexAttributes) {
    if(state.s == System.IntPtr.Zero) {
      return 0;
    }

    return GetInt(state.s, 4, indexAttributes, 0, null);
  }
  internal void Limit(int indexAttributes, int nOriginalMountingFlags) {
    if(state.s == System.IntPtr.Zero) {
      return;
    }

    int ec = SetInt(state.s, 4, indexAttributes, nOriginalMountingFlags, 0);
    if(ec != 0) { 
      throw new CbfsException(ec, GetLastErrorText(state.s));
    }
  }

  /// <summary>
  /// Indexed string property read as id 10005 in UTF-16 off Mono and as id 5 in ANSI under Mono. It
  /// returns an empty string once released, unlike GetSecondaryString, which returns null.
  /// </summary>
  internal unsafe string Label(int nVolumeParamIndex) {
    if(state.s == System.IntPtr.Zero) {
      return "";
    }

    if(IsMono()==false) {
      return 
        System.Runtime.InteropServices.Marshal.PtrToStringUni(
        GetStringW(state.s, 10005, nVolumeParamIndex, 0, null));
    }

    return System.Runtime.InteropServices.Marshal.PtrToStringAnsi(
      GetStringA(state.s, 5, nVolumeParamIndex, 0, null));
  }
  /// <summary>
  /// Writes through the same encoding and id the getter uses, so a value round-trips on either
  /// runtime.
  /// </summary>
  internal void Label(int nVolumeParamIndex, string nVolumeParameters) {
    if(state.s == System.IntPtr.Zero) {
      return;
    }

    int ec = IsMono()==false?SetStringW(state.s, 10005, nVolumeParamIndex, 
      nVolumeParameters, 0):SetStringA(state.s, 5, nVolumeParamIndex, nVolumeParameters, 0);
    if(ec != 0) { 
      throw new CbfsException(ec, GetLastErrorText(state.s));
    }
  }

  /// <summary>
  /// Non-indexed int property 6.
  /// </summary>
  internal unsafe int Depth() {
    if(state.s == System.IntPtr.Zero) {
      return 0;
    }

    return GetInt(state.s, 6, 0, 0, null);
  }
  internal void Depth(int nVolumeAttributes) {
    if(state.s == System.IntPtr.Zero) {
      return;
    }

    int ec = SetInt(state.s, 6, 0, nVolumeAttributes, 0);
    if(ec != 0) { 
      throw new CbfsException(ec, GetLastErrorText(state.s));
    }
  }

  /// <summary>
  /// Indexed int property 7.
  /// </summary>
  internal unsafe int Offset(int nBasicFileSystemFeatures) {
    if(state.s == System.IntPtr.Zero) {
      return 0;
    }

    return GetInt(state.s, 7, nBasicFileSystemFeatures, 0, null);
  }
  internal void Offset(int nBasicFileSystemFeatures, int newBasicFileSystemFeatures
      ) {
    if(state.s == System.IntPtr.Zero) {
      return;
    }

    int ec = SetInt(state.s, 7, nBasicFileSystemFeatures, newBasicFileSystemFeatures, 0);
    if(ec != 0) { 
      throw new CbfsException(ec, GetLastErrorText(state.s));
    }
  }

  /// <summary>
  /// Indexed bool property 8.
  /// </summary>
  internal unsafe bool Active(int nBasicFileSystemFeatures) {
    if(state.s == System.IntPtr.Zero) {
      return false;
    }

    return GetBool(state.s, 8, nBasicFileSystemFeatures, 0, null);
  }
  internal void Active(int nBasicFileSystemFeatures, bool 
      newBasicFileSystemFeatures) {
    if(state.s == System.IntPtr.Zero) {
      return;
    }

    int ec = SetBool(state.s, 8, nBasicFileSystemFeatures, newBasicFileSystemFeatures, 
      0);
    if(ec != 0) { 
      throw new CbfsException(ec, GetLastErrorText(state.s));
    }
  }

  /// <summary>
  /// Indexed int property 9.
  /// </summary>
  internal unsafe int Index(int nOpenedFiles) {
    if(state.s == System.IntPtr.Zero) {
      return 0;
    }

    return GetInt(state.s, 9, nOpenedFiles, 0, null);
  }
  internal void Index(int nOpenedFiles, int nNumberOfOpenedFiles) {
    if(state.s == System.IntPtr.Zero) {
      return;
    }

    int ec = SetInt(state.s, 9, nOpenedFiles, nNumberOfOpenedFiles, 0);
    if(ec != 0) { 
      throw new CbfsException(ec, GetLastErrorText(state.s));
    }
  }

  /// <summary>
  /// Indexed string property 10, or 10010 in UTF-16 when IsMono is false; reads as an empty string
  /// once released.
  /// </summary>
  internal unsafe string Title(int nOpenedFiles) {
    if(state.s == System.IntPtr.Zero) {
      return "";
    }

    if(IsMono()==false) {
      return 
        System.Runtime.InteropServices.Marshal.PtrToStringUni(
        GetStringW(state.s, 10010, nOpenedFiles, 0, null));
    }

    return System.Runtime.InteropServices.Marshal.PtrToStringAnsi(
      GetStringA(state.s, 10, nOpenedFiles, 0, null));
  }
  internal void Title(int nOpenedFiles, string nFileName) {
    if(state.s == System.IntPtr.Zero) {
      return;
    }

    int ec = IsMono()==false?SetStringW(state.s, 10010, nOpenedFiles, nFileName, 
      0):SetStringA(state.s, 10, nOpenedFiles, nFileName, 0);
    if(ec != 0) { 
      throw new CbfsException(ec, GetLastErrorText(state.s));
    }
  }

  /// <summary>
  /// Non-indexed bool property 11.
  /// </summary>
  internal unsafe bool Visible() {
    if(state.s == System.IntPtr.Zero) {
      return false;
    }

    return GetBool(state.s, 11, 0, 0, null);
  }
  internal void Visible(bool nCaseSensitiveSearch) {
    if(state.s == System.IntPtr.Zero) {
      return;
    }

    int ec = SetBool(state.s, 11, 0, nCaseSensitiveSearch, 0);
    if(ec != 0) { 
      throw new CbfsException(ec, GetLastErrorText(state.s));
    }
  }

  /// <summary>
  /// int property 12, read and written through GetInt2 and SetInt2, which bind the same native
  /// entry as GetInt and SetInt.
  /// </summary>
  internal unsafe int Size() {
    if(state.s == System.IntPtr.Zero) {
      return 0;
    }

    return GetInt2(state.s, 12, 0, 0, null);
  }
  internal void Size(int nDriverMaxPathLength) {
    if(state.s == System.IntPtr.Zero) {
      return;
    }

    int ec = SetInt2(state.s, 12, 0, nDriverMaxPathLength, 0);
    if(ec != 0) { 
      throw new CbfsException(ec, GetLastErrorText(state.s));
    }
  }

  /// <summary>
  /// String property 13, or 10013 in UTF-16 off Mono; reads as an empty string once released.
  /// </summary>
  internal unsafe string Caption() {
    if(state.s == System.IntPtr.Zero) {
      return "";
    }

    if(IsMono()==false) {
      return 
        System.Runtime.InteropServices.Marshal.PtrToStringUni(
        GetStringW(state.s, 10013, 0, 0, null));
    }

    return System.Runtime.InteropServices.Marshal.PtrToStringAnsi(
      GetStringA(state.s, 13, 0, 0, null));
  }
  internal void Caption(string nDriverVersion) {
    if(state.s == System.IntPtr.Zero) {
      return;
    }

    int ec = IsMono()==false?SetStringW(state.s, 10013, 0, nDriverVersion, 0):SetStringA(state.s, 13, 0, 
      nDriverVersion, 0);
    if(ec != 0) { 
      throw new CbfsException(ec, GetLastErrorText(state.s));
    }
  }

  /// <summary>
  /// bool property 14.
  /// </summary>
  internal unsafe bool Locked() {
    if(state.s == System.IntPtr.Zero) {
      return false;
    }

    return GetBool(state.s, 14, 0, 0, null);
  }
  internal void Locked(bool nVolumeCreationTimeOverridesDefault) {
    if(state.s == System.IntPtr.Zero) {
      return;
    }

    int ec = SetBool(state.s, 14, 0, nVolumeCreationTimeOverridesDefault, 0);
    if(ec != 0) { 
      throw new CbfsException(ec, GetLastErrorText(state.s));
    }
  }

  /// <summary>
  /// bool property 15.
  /// </summary>
  internal unsafe bool Hidden() {
    if(state.s == System.IntPtr.Zero) {
      return false;
    }

    return GetBool(state.s, 15, 0, 0, null);
  }
  internal void Hidden(bool nBypassOplocks) {
    if(state.s == System.IntPtr.Zero) {
      return;
    }

    int ec = SetBool(state.s, 15, 0, nBypassOplocks, 0);
    if(ec != 0) { 
      throw new CbfsException(ec, GetLastErrorText(state.s));
    }
  }

  /// <summary>
  /// int property 16.
  /// </summary>
  internal unsafe int Weight() {
    if(state.s == System.IntPtr.Zero) {
      return 0;
    }

    return GetInt(state.s, 16, 0, 0, null);
  }
  internal void Weight(int nCacheWriteThroughMatchFlags) {
    if(state.s == System.IntPtr.Zero) {
      return;
    }

    int ec = SetInt(state.s, 16, 0, nCacheWriteThroughMatchFlags, 0);
    if(ec != 0) { 
      throw new CbfsException(ec, GetLastErrorText(state.s));
    }
  }

  /// <summary>
  /// int property 17.
  /// </summary>
  internal unsafe int Rank() {
    if(state.s == System.IntPtr.Zero) {
      return 0;
    }

    return GetInt(state.s, 17, 0, 0, null);
  }
  internal void Rank(int nCaseSensitiveMatchFlags) {
    if(state.s == System.IntPtr.Zero) {
      return;
    }

    int ec = SetInt(state.s, 17, 0, nCaseSensitiveMatchFlags, 0);
    if(ec != 0) { 
      throw new CbfsException(ec, GetLastErrorText(state.s));
    }
  }

  /// <summary>
  /// 64-bit property 18. The value arrives through the pointer to val, so a released object, or a
  /// native call that writes nothing, yields 0.
  /// </summary>
  internal unsafe long Timestamp() {
    if(state.s == System.IntPtr.Zero) {
      return 0L;
    }

    long val = 0L;
    GetInt64(state.s, 18, 0, 0, &val);
    return val;
  }
  /// <summary>
  /// Passes newValue by reference, so the native side reads it from its address.
  /// </summary>
  internal void Timestamp(long newValue) {
    if(state.s == System.IntPtr.Zero) {
      return;
    }

    int ec = SetInt64(state.s, 18, 0, ref newValue, 0);
    if(ec != 0) { 
      throw new CbfsException(ec, GetLastErrorText(state.s));
    }
  }

  /// <summary>
  /// bool property 19.
  /// </summary>
  internal unsafe bool Ready() {
    if(state.s == System.IntPtr.Zero) {
      return false;
    }

    return GetBool(state.s, 19, 0, 0, null);
  }
  internal void Ready(bool nDefaultQuotasSupported) {
    if(state.s == System.IntPtr.Zero) {
      return;
    }

    int ec = SetBool(state.s, 19, 0, nDefaultQuotasSupported, 0);
    if(ec != 0) { 
      throw new CbfsException(ec, GetLastErrorText(state.s));
    }
  }

  /// <summary>
  /// int property 20.
  /// </summary>
  internal unsafe int Capacity() {
    if(state.s == System.IntPtr.Zero) {
      return 0;
    }

    return GetInt(state.s, 20, 0, 0, null);
  }
  internal void Capacity(int nDefaultQuotaFlags) {
    if(state.s == System.IntPtr.Zero) {
      return;
    }

    int ec = SetInt(state.s, 20, 0, nDefaultQuotaFlags, 0);
    if(ec != 0) { 
      throw new CbfsException(ec, GetLastErrorText(state.s));
    }
  }

  /// <summary>
  /// int property 21.
  /// </summary>
  internal unsafe int Tag() {
    if(state.s == System.IntPtr.Zero) {
      return 0;
    }

    return GetInt(state.s, 21, 0, 0, null);
  }
  internal void Tag(int nDefaultQuotaFlags) {
    if(state.s == System.IntPtr.Zero) {
      return;
    }

    int ec = SetInt(state.s, 21, 0, nDefaultQuotaFlags, 0);
    if(ec != 0) { 
      throw new CbfsException(ec, GetLastErrorText(state.s));
    }
  }

  /// <summary>
  /// Indexed 64-bit property 22, read through a pointer to a local as Timestamp does.
  /// </summary>
  internal unsafe long Cookie(int index) {
    if(state.s == System.IntPtr.Zero) {
      return 0L;
    }

    long val = 0L;
    GetInt64(state.s, 22, index, 0, &val);
    return val;
  }
  internal void Cookie(int index, long newValue) {
    if(state.s == System.IntPtr.Zero) {
      return;
    }

    int ec = SetInt64(state.s, 22, index, ref newValue, 0);
    if(ec != 0) { 
      throw new CbfsException(ec, GetLastErrorText(state.s));
    }
  }

  /// <summary>
  /// Indexed int property 23.
  /// </summary>
  internal unsafe int Ordinal(int index) {
    if(state.s == System.IntPtr.Zero) {
      return 0;
    }

    return GetInt(state.s, 23, index, 0, null);
  }
  internal void Ordinal(int index, int newValue) {
    if(state.s == System.IntPtr.Zero) {
      return;
    }

    int ec = SetInt(state.s, 23, index, newValue, 0);
    if(ec != 0) { 
      throw new CbfsException(ec, GetLastErrorText(state.s));
    }
  }

  /// <summary>
  /// Indexed string property 24, or 10024 in UTF-16 off Mono.
  /// </summary>
  internal unsafe string Path(int nUnknownIoctlIndex) {
    if(state.s == System.IntPtr.Zero) {
      return "";
    }

    if(IsMono()==false) {
      return 
        System.Runtime.InteropServices.Marshal.PtrToStringUni(
        GetStringW(state.s, 10024, nUnknownIoctlIndex, 0, null));
    }

    return System.Runtime.InteropServices.Marshal.PtrToStringAnsi(
      GetStringA(state.s, 24, nUnknownIoctlIndex, 0, null));
  }
  internal void Path(int nUnknownIoctlIndex, string nUnknownIoctlContext) {
    if(state.s == System.IntPtr.Zero) {
      return;
    }

    int ec = IsMono()==false?SetStringW(state.s, 10024, nUnknownIoctlIndex, 
      nUnknownIoctlContext, 0):SetStringA(state.s, 24, nUnknownIoctlIndex, 
      nUnknownIoctlContext, 0);
    if(ec != 0) { 
      throw new CbfsException(ec, GetLastErrorText(state.s));
    }
  }

  /// <summary>
  /// bool property 25.
  /// </summary>
  internal unsafe bool Dirty() {
    if(state.s == System.IntPtr.Zero) {
      return false;
    }

    return GetBool(state.s, 25, 0, 0, null);
  }
  internal void Dirty(bool nReadOnly) {
    if(state.s == System.IntPtr.Zero) {
      return;
    }

    int ec = SetBool(state.s, 25, 0, nReadOnly, 0);
    if(ec != 0) { 
      throw new CbfsException(ec, GetLastErrorText(state.s));
    }
  }

  /// <summary>
  /// int property 26.
  /// </summary>
  internal unsafe int Scale() {
    if(state.s == System.IntPtr.Zero) {
      return 0;
    }

    return GetInt(state.s, 26, 0, 0, null);
  }
  internal void Scale(int nMaxFileShareMode) {
    if(state.s == System.IntPtr.Zero) {
      return;
    }

    int ec = SetInt(state.s, 26, 0, nMaxFileShareMode, 0);
    if(ec != 0) { 
      throw new CbfsException(ec, GetLastErrorText(state.s));
    }
  }

  /// <summary>
  /// int property 27.
  /// </summary>
  internal unsafe int Margin() {
    if(state.s == System.IntPtr.Zero) {
      return 0;
    }

    return GetInt(state.s, 27, 0, 0, null);
  }
  internal void Margin(int nReparsePointBufferSize) {
    if(state.s == System.IntPtr.Zero) {
      return;
    }

    int ec = SetInt(state.s, 27, 0, nReparsePointBufferSize, 0);
    if(ec != 0) { 
      throw new CbfsException(ec, GetLastErrorText(state.s));
    }
  }

  /// <summary>
  /// Indexed bool property 28.
  /// </summary>
  internal unsafe bool Pinned(int nConfigParams2) {
    if(state.s == System.IntPtr.Zero) {
      return false;
    }

    return GetBool(state.s, 28, nConfigParams2, 0, null);
  }
  internal void Pinned(int nConfigParams2, bool newConfigParams2) {
    if(state.s == System.IntPtr.Zero) {
      return;
    }

    int ec = SetBool(state.s, 28, nConfigParams2, newConfigParams2, 0);
    if(ec != 0) { 
      throw new CbfsException(ec, GetLastErrorText(state.s));
    }
  }

  /// <summary>
  /// Indexed string property 29, or 10029 in UTF-16 off Mono.
  /// </summary>
  internal unsafe string Alias(int nConfigParams3) {
    if(state.s == System.IntPtr.Zero) {
      return "";
    }

    if(IsMono()==false) {
      return 
        System.Runtime.InteropServices.Marshal.PtrToStringUni(
        GetStringW(state.s, 10029, nConfigParams3, 0, null));
    }

    return System.Runtime.InteropServices.Marshal.PtrToStringAnsi(
      GetStringA(state.s, 29, nConfigParams3, 0, null));
  }
  internal void Alias(int nConfigParams3, string nServerFilenameEncoding) {
    if(state.s == System.IntPtr.Zero) {
      return;
    }

    int ec = IsMono()==false?SetStringW(state.s, 10029, nConfigParams3, 
      nServerFilenameEncoding, 0):SetStringA(state.s, 29, nConfigParams3, 
      nServerFilenameEncoding, 0);
    if(ec != 0) { 
      throw new CbfsException(ec, GetLastErrorText(state.s));
    }
  }

  /// <summary>
  /// Indexed int property 30.
  /// </summary>
  internal unsafe int Step(int nConfigParams4) {
    if(state.s == System.IntPtr.Zero) {
      return 0;
    }

    return GetInt(state.s, 30, nConfigParams4, 0, null);
  }
  internal void Step(int nConfigParams4, int nHandleMappingMethod) {
    if(state.s == System.IntPtr.Zero) {
      return;
    }

    int ec = SetInt(state.s, 30, nConfigParams4, nHandleMappingMethod, 0);
    if(ec != 0) { 
      throw new CbfsException(ec, GetLastErrorText(state.s));
    }
  }

  /// <summary>
  /// Indexed string property 31, or 10031 in UTF-16 off Mono.
  /// </summary>
  internal unsafe string Route(int nConfigParams5) {
    if(state.s == System.IntPtr.Zero) {
      return "";
    }

    if(IsMono()==false) {
      return 
        System.Runtime.InteropServices.Marshal.PtrToStringUni(
        GetStringW(state.s, 10031, nConfigParams5, 0, null));
    }

    return System.Runtime.InteropServices.Marshal.PtrToStringAnsi(
      GetStringA(state.s, 31, nConfigParams5, 0, null));
  }
  internal void Route(int nConfigParams5, string nUnmountedClientDirectory) {
    if(state.s == System.IntPtr.Zero) {
      return;
    }

    int ec = IsMono()==false?SetStringW(state.s, 10031, nConfigParams5, 
      nUnmountedClientDirectory, 0):SetStringA(state.s, 31, nConfigParams5, 
      nUnmountedClientDirectory, 0);
    if(ec != 0) { 
      throw new CbfsException(ec, GetLastErrorText(state.s));
    }
  }

  /// <summary>
  /// int property 32.
  /// </summary>
  internal unsafe int Budget() {
    if(state.s == System.IntPtr.Zero) {
      return 0;
    }

    return GetInt(state.s, 32, 0, 0, null);
  }
  internal void Budget(int nOffloadReadMode) {
    if(state.s == System.IntPtr.Zero) {
      return;
    }

    int ec = SetInt(state.s, 32, 0, nOffloadReadMode, 0);
    if(ec != 0) { 
      throw new CbfsException(ec, GetLastErrorText(state.s));
    }
  }

  /// <summary>
  /// int property 33.
  /// </summary>
  internal unsafe int Tier() {
    if(state.s == System.IntPtr.Zero) {
      return 0;
    }

    return GetInt(state.s, 33, 0, 0, null);
  }
  internal void Tier(int nOffloadWriteMode) {
    if(state.s == System.IntPtr.Zero) {
      return;
    }

    int ec = SetInt(state.s, 33, 0, nOffloadWriteMode, 0);
    if(ec != 0) { 
      throw new CbfsException(ec, GetLastErrorText(state.s));
    }
  }

  /// <summary>
  /// bool property 34.
  /// </summary>
  internal unsafe bool Flagged() {
    if(state.s == System.IntPtr.Zero) {
      return false;
    }

    return GetBool(state.s, 34, 0, 0, null);
  }
  internal void Flagged(bool nCloseReparsePointsOnClose) {
    if(state.s == System.IntPtr.Zero) {
      return;
    }

    int ec = SetBool(state.s, 34, 0, nCloseReparsePointsOnClose, 0);
    if(ec != 0) { 
      throw new CbfsException(ec, GetLastErrorText(state.s));
    }
  }

  /// <summary>
  /// bool property 35.
  /// </summary>
  internal unsafe bool Sealed() {
    if(state.s == System.IntPtr.Zero) {
      return false;
    }

    return GetBool(state.s, 35, 0, 0, null);
  }
  internal void Sealed(bool nComputeAllocationOnDemand) {
    if(state.s == System.IntPtr.Zero) {
      return;
    }

    int ec = SetBool(state.s, 35, 0, nComputeAllocationOnDemand, 0);
    if(ec != 0) { 
      throw new CbfsException(ec, GetLastErrorText(state.s));
    }
  }

  /// <summary>
  /// bool property 36.
  /// </summary>
  internal unsafe bool Frozen() {
    if(state.s == System.IntPtr.Zero) {
      return false;
    }

    return GetBool(state.s, 36, 0, 0, null);
  }
  internal void Frozen(bool nRestartEnumerationOnChangeNotify) {
    if(state.s == System.IntPtr.Zero) {
      return;
    }

    int ec = SetBool(state.s, 36, 0, nRestartEnumerationOnChangeNotify, 0);
    if(ec != 0) { 
      throw new CbfsException(ec, GetLastErrorText(state.s));
    }
  }

  /// <summary>
  /// int property 37.
  /// </summary>
  internal unsafe int Span() {
    if(state.s == System.IntPtr.Zero) {
      return 0;
    }

    return GetInt(state.s, 37, 0, 0, null);
  }
  internal void Span(int nCopyFileChunkSize) {
    if(state.s == System.IntPtr.Zero) {
      return;
    }

    int ec = SetInt(state.s, 37, 0, nCopyFileChunkSize, 0);
    if(ec != 0) { 
      throw new CbfsException(ec, GetLastErrorText(state.s));
    }
  }

  /// <summary>
  /// Non-indexed string property 38, or 10038 in UTF-16 off Mono.
  /// </summary>
  internal unsafe string Source() {
    if(state.s == System.IntPtr.Zero) {
      return "";
    }

    if(IsMono()==false) {
      return 
        System.Runtime.InteropServices.Marshal.PtrToStringUni(
        GetStringW(state.s, 10038, 0, 0, null));
    }

    return System.Runtime.InteropServices.Marshal.PtrToStringAnsi(
      GetStringA(state.s, 38, 0, 0, null));
  }
  internal void Source(string nDumpFileName) {
    if(state.s == System.IntPtr.Zero) {
      return;
    }

    int ec = IsMono()==false?SetStringW(state.s, 10038, 0, nDumpFileName, 0):SetStringA(state.s, 38, 0, 
      nDumpFileName, 0);
    if(ec != 0) { 
      throw new CbfsException(ec, GetLastErrorText(state.s));
    }
  }

  /// <summary>
  /// bool property 39.
  /// </summary>
  internal unsafe bool Marked() {
    if(state.s == System.IntPtr.Zero) {
      return false;
    }

    return GetBool(state.s, 39, 0, 0, null);
  }
  internal void Marked(bool nCreateFileTrackingHandles) {
    if(state.s == System.IntPtr.Zero) {
      return;
    }

    int ec = SetBool(state.s, 39, 0, nCreateFileTrackingHandles, 0);
    if(ec != 0) { 
      throw new CbfsException(ec, GetLastErrorText(state.s));
    }
  }

  /// <summary>
  /// int property 40.
  /// </summary>
  internal unsafe int Factor() {
    if(state.s == System.IntPtr.Zero) {
      return 0;
    }

    return GetInt(state.s, 40, 0, 0, null);
  }
  internal void Factor(int nCloseFileOnProcessTermination) {
    if(state.s == System.IntPtr.Zero) {
      return;
    }

    int ec = SetInt(state.s, 40, 0, nCloseFileOnProcessTermination, 0);
    if(ec != 0) { 
      throw new CbfsException(ec, GetLastErrorText(state.s));
    }
  }

  /// <summary>
  /// bool property 41.
  /// </summary>
  internal unsafe bool Remote() {
    if(state.s == System.IntPtr.Zero) {
      return false;
    }

    return GetBool(state.s, 41, 0, 0, null);
  }
  internal void Remote(bool nFallbackToGeneralUnmatchedNameHandling) {
    if(state.s == System.IntPtr.Zero) {
      return;
    }

    int ec = SetBool(state.s, 41, 0, nFallbackToGeneralUnmatchedNameHandling, 0);
    if(ec != 0) { 
      throw new CbfsException(ec, GetLastErrorText(state.s));
    }
  }

  /// <summary>
  /// bool property 42.
  /// </summary>
  internal unsafe bool Shared() {
    if(state.s == System.IntPtr.Zero) {
      return false;
    }

    return GetBool(state.s, 42, 0, 0, null);
  }
  internal void Shared(bool nCreateFileComputeAllocationSizeOnZeroAllocSize) {
    if(state.s == System.IntPtr.Zero) {
      return;
    }

    int ec = SetBool(state.s, 42, 0, nCreateFileComputeAllocationSizeOnZeroAllocSize, 0);
    if(ec != 0) { 
      throw new CbfsException(ec, GetLastErrorText(state.s));
    }
  }

  /// <summary>
  /// bool property 43.
  /// </summary>
  internal unsafe bool Exclusive() {
    if(state.s == System.IntPtr.Zero) {
      return false;
    }

    return GetBool(state.s, 43, 0, 0, null);
  }
  internal void Exclusive(bool nDisallowMultipleOpensInDirectoryStream) {
    if(state.s == System.IntPtr.Zero) {
      return;
    }

    int ec = SetBool(state.s, 43, 0, nDisallowMultipleOpensInDirectoryStream, 0);
    if(ec != 0) { 
      throw new CbfsException(ec, GetLastErrorText(state.s));
    }
  }

  /// <summary>
  /// 64-bit property 44, read through a pointer like Timestamp and written by reference.
  /// </summary>
  internal unsafe long Limit64() {
    if(state.s == System.IntPtr.Zero) {
      return 0L;
    }

    long val = 0L;
    GetInt64(state.s, 44, 0, 0, &val);
    return val;
  }
  internal void Limit64(long newValue) {
    if(state.s == System.IntPtr.Zero) {
      return;
    }

    int ec = SetInt64(state.s, 44, 0, ref newValue, 0);
    if(ec != 0) { 
      throw new CbfsException(ec, GetLastErrorText(state.s));
    }
  }

  /// <summary>
  /// bool property 45.
  /// </summary>
  internal unsafe bool Hold() {
    if(state.s == System.IntPtr.Zero) {
      return false;
    }

    return GetBool(state.s, 45, 0, 0, null);
  }
  internal void Hold(bool nPowerNotificationSupported) {
    if(state.s == System.IntPtr.Zero) {
      return;
    }

    int ec = SetBool(state.s, 45, 0, nPowerNotificationSupported, 0);
    if(ec != 0) { 
      throw new CbfsException(ec, GetLastErrorText(state.s));
    }
  }

  /// <summary>
  /// bool property 46.
  /// </summary>
  internal unsafe bool Visible2() {
    if(state.s == System.IntPtr.Zero) {
      return false;
    }

    return GetBool(state.s, 46, 0, 0, null);
  }
  internal void Visible2(bool nSparseFileIoctlsSupported) {
    if(state.s == System.IntPtr.Zero) {
      return;
    }

    int ec = SetBool(state.s, 46, 0, nSparseFileIoctlsSupported, 0);
    if(ec != 0) { 
      throw new CbfsException(ec, GetLastErrorText(state.s));
    }
  }

  /// <summary>
  /// bool property 47.
  /// </summary>
  internal unsafe bool Pending() {
    if(state.s == System.IntPtr.Zero) {
      return false;
    }

    return GetBool(state.s, 47, 0, 0, null);
  }
  internal void Pending(bool nSupportAllReparsePointsTypes) {
    if(state.s == System.IntPtr.Zero) {
      return;
    }

    int ec = SetBool(state.s, 47, 0, nSupportAllReparsePointsTypes, 0);
    if(ec != 0) { 
      throw new CbfsException(ec, GetLastErrorText(state.s));
    }
  }

  /// <summary>
  /// bool property 48.
  /// </summary>
  internal unsafe bool Dormant() {
    if(state.s == System.IntPtr.Zero) {
      return false;
    }

    return GetBool(state.s, 48, 0, 0, null);
  }
  internal void Dormant(bool nReportHardLinks) {
    if(state.s == System.IntPtr.Zero) {
      return;
    }

    int ec = SetBool(state.s, 48, 0, nReportHardLinks, 0);
    if(ec != 0) { 
      throw new CbfsException(ec, GetLastErrorText(state.s));
    }
  }

  /// <summary>
  /// bool property 49.
  /// </summary>
  internal unsafe bool Archived() {
    if(state.s == System.IntPtr.Zero) {
      return false;
    }

    return GetBool(state.s, 49, 0, 0, null);
  }
  internal void Archived(bool nReadOnlyPnpEject) {
    if(state.s == System.IntPtr.Zero) {
      return;
    }

    int ec = SetBool(state.s, 49, 0, nReadOnlyPnpEject, 0);
    if(ec != 0) { 
      throw new CbfsException(ec, GetLastErrorText(state.s));
    }
  }

  /// <summary>
  /// bool property 50.
  /// </summary>
  internal unsafe bool Locked2() {
    if(state.s == System.IntPtr.Zero) {
      return false;
    }

    return GetBool(state.s, 50, 0, 0, null);
  }
  internal void Locked2(bool nReadOnlyUsnRequestsSupported) {
    if(state.s == System.IntPtr.Zero) {
      return;
    }

    int ec = SetBool(state.s, 50, 0, nReadOnlyUsnRequestsSupported, 0);
    if(ec != 0) { 
      throw new CbfsException(ec, GetLastErrorText(state.s));
    }
  }

  /// <summary>
  /// bool property 51.
  /// </summary>
  internal unsafe bool Secure() {
    if(state.s == System.IntPtr.Zero) {
      return false;
    }

    return GetBool(state.s, 51, 0, 0, null);
  }
  internal void Secure(bool nReadOnlyRenameAndMoveSupported) {
    if(state.s == System.IntPtr.Zero) {
      return;
    }

    int ec = SetBool(state.s, 51, 0, nReadOnlyRenameAndMoveSupported, 0);
    if(ec != 0) { 
      throw new CbfsException(ec, GetLastErrorText(state.s));
    }
  }

  /// <summary>
  /// bool property 52, the highest plain property id used in this class.
  /// </summary>
  internal unsafe bool Verified() {
    if(state.s == System.IntPtr.Zero) {
      return false;
    }

    return GetBool(state.s, 52, 0, 0, null);
  }
  internal void Verified(bool nShareAccess0Supported) {
    if(state.s == System.IntPtr.Zero) {
      return;
    }

    int ec = SetBool(state.s, 52, 0, nShareAccess0Supported, 0);
    if(ec != 0) { 
      throw new CbfsException(ec, GetLastErrorText(state.s));
    }
  }

  /// <summary>
  /// These four return the helper objects built in the constructor. They do not check state.s, so
  /// they still return the same objects after Release.
  /// </summary>
  internal StreamManager Streams() {
    return streamManager;
  }

  /// <summary>
  /// Returns state.L, the StreamCollection instance created in the constructor.
  /// </summary>
  internal StreamCollection Collection() {
    return state.L;
  }

  internal FileCache Entries() {
    return fileCache;
  }

  internal SettingsStore Preferences() {
    return settingsStore;
  }
}

}
