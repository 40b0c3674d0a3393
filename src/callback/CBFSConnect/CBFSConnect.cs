/*
 * Exposes the Cbfs component's settings and operations as public properties and methods, each of
 * which forwards to a call on the engine field. Getters and setters keep no copy of their own.
 * Each read calls the engine again, and each collection property builds a new wrapper object on
 * every read. Every engine call sits inside a try block that turns CbfsException into
 * CBFSConnectCbfsException, so callers can catch one public exception type, while other exception
 * types pass through unchanged. The System.ComponentModel attributes only govern how properties
 * appear and serialize in a designer and set no run-time values. Config is the only member with a
 * branch of its own, for the NodeID key.
 */
using System.Diagnostics.CodeAnalysis;

namespace callback.CBFSConnect {
  using System;
  using System.ComponentModel;
  using System.Security;
  using System.Security.Permissions;
  using BlockCiphers;

  public partial class Cbfs : Component, ICbfsComponent {
    /// Collection of access rules that define which processes may not access the virtual drive.
    [Description("Collection of access rules that define which processes may not access the virtual drive.")]
    [Category("CBFS"),Browsable(false),DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    public ProcessAccessRuleList AccessDeniedProcesses {
      // Each read builds a new ProcessAccessRuleList around the result of engine.yt, so two reads
      // give two distinct objects. Compare their contents, not their references, and keep one
      // instance if repeated access matters.
      get {
        try { 
          return new ProcessAccessRuleList(engine.yt(), true) as ProcessAccessRuleList;
        }catch (CbfsException e7) {
          // Only CbfsException is translated here; any other exception from the engine call leaves
          // the getter unchanged. The same catch-and-wrap shape repeats throughout the class so
          // callers handle a single public exception type.
          CBFSConnectCbfsException _ex = new CBFSConnectCbfsException(e7);
          // Throwing a newly built exception starts its stack trace at this accessor rather than
          // inside the engine call.
          throw _ex;
        }
      }
    }

    /// Collection of access rules that define which processes may access the virtual drive.
    [Description("Collection of access rules that define which processes may access the virtual drive.")]
    [Category("CBFS"),Browsable(false),DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    public ProcessAccessRuleList AccessGrantedProcesses {
      get {
        try { 
          // Built the same way as AccessDeniedProcesses but from engine.yE, and a new wrapper is
          // returned on every read here too.
          return new ProcessAccessRuleList(engine.yE(), true) as ProcessAccessRuleList;
        }catch (CbfsException e7) {
          CBFSConnectCbfsException _ex = new CBFSConnectCbfsException(e7);
          throw _ex;
        }
      }
    }

    /// Whether the component is active and handling OS requests.
    [DefaultValue(false)]
    [Description("Whether the component is active and handling OS requests.")]
    [ReadOnly(true)]
    [Category("CBFS"),Browsable(false),DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool Active {
      // Active has only a get accessor, so code cannot switch the component on or off through it.
      // ReadOnly(true) affects only the property grid; the lack of a set accessor is what enforces
      // it in code.
      get {
        try { 
          return engine.n();
        }catch (CbfsException e7) {
          CBFSConnectCbfsException _ex = new CBFSConnectCbfsException(e7);
          throw _ex;
        }
      }
    }

    /// Which file data cache implementation to use.
    [Description("Which file data cache implementation to use.")]
    [Category("CBFS"),Browsable(true),DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    [DefaultValue(CbfsFileCaches.fcSystem)]
    public CbfsFileCaches FileCache {
      get {
        try { 
          // Casting an int to an enum performs no range check. If engine.d returns a number
          // matching no CbfsFileCaches member, the getter returns it as an unnamed enum value
          // instead of throwing.
          return (CbfsFileCaches)engine.d();
        }catch (CbfsException e7) {
          CBFSConnectCbfsException _ex = new CBFSConnectCbfsException(e7);
          throw _ex;
        }
      }
      set {
        try { 
          // The enum is sent as its underlying int. A value such as (CbfsFileCaches)99 made by a
          // cast reaches engine.Gp unchanged, because nothing here checks it.
          engine.Gp((int)value);
        }catch (CbfsException e7) {
          CBFSConnectCbfsException _ex = new CBFSConnectCbfsException(e7);
          throw _ex;
        }
      }
    }

    /// The name of the virtual filesystem.
    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    [DefaultValue("FAT32")]
    [Description("The name of the virtual filesystem.")]
    [Category("CBFS")]
    public string FileSystemName {
      set {
        try { 
          // The value, including null, is passed to engine.Ga without any check in this class.
          engine.Ga(value);
        }catch (CbfsException e7) {
          CBFSConnectCbfsException _ex = new CBFSConnectCbfsException(e7);
          throw _ex;
        }
      }
      get {
        try { 
          // The as operator yields null instead of throwing InvalidCastException if the result is
          // not a string, so callers should be ready for null rather than a cast error.
          return engine.z() as string;
        }catch (CbfsException e7) {
          CBFSConnectCbfsException _ex = new CBFSConnectCbfsException(e7);
          throw _ex;
        }
      }
    }

    /// Whether to fire events for all file open/close operations, or just the first and last.
    [Description("Whether to fire events for all file open/close operations, or just the first and last.")]
    [Category("CBFS"),DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    [Browsable(true)]
    [DefaultValue(false)]
    public bool FireAllOpenCloseEvents {
      // DefaultValue(false) only tells the designer which value counts as default for reset and
      // serialization. It initializes nothing, so the real starting value is whatever engine.OQ
      // reports.
      get {
        try { 
          return engine.OQ();
        }catch (CbfsException e7) {
          CBFSConnectCbfsException _ex = new CBFSConnectCbfsException(e7);
          throw _ex;
        }
      }
      set {
        try { 
          // Each assignment is forwarded immediately, with no check of Active first. Whether a
          // change is accepted while the component is running is decided by engine.GT.
          engine.GT(value);
        }catch (CbfsException e7) {
          CBFSConnectCbfsException _ex = new CBFSConnectCbfsException(e7);
          throw _ex;
        }
      }
    }

    /// Whether to fire the Fsctl event for all FSCTL_* requests.
    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    [Description("Whether to fire the Fsctl event for all FSCTL_* requests.")]
    [Category("CBFS")]
    [DefaultValue(false)]
    public bool HandleAllFsctls {
      // Browsable(false) together with DesignerSerializationVisibility.Hidden keeps this property
      // out of the property grid and out of designer-generated code, so it has to be set from code
      // at run time.
      get {
        try { 
          return engine.OO();
        }catch (CbfsException e7) {
          CBFSConnectCbfsException _ex = new CBFSConnectCbfsException(e7);
          throw _ex;
        }
      }
      set {
        try { 
          // After the bool is forwarded, a later read asks engine.OO again instead of returning
          // the assigned value from a local field.
          engine.GJ(value);
        }catch (CbfsException e7) {
          CBFSConnectCbfsException _ex = new CBFSConnectCbfsException(e7);
          throw _ex;
        }
      }
    }

    /// The maximum filename length supported by the virtual filesystem.
    [Description("The maximum filename length supported by the virtual filesystem.")]
    [Category("CBFS"),Browsable(true),DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    [DefaultValue(260)]
    public int MaxFileNameLength {
      // Because this property is Browsable and Visible, the designer writes it to generated code
      // only when its value differs from the DefaultValue. A value of exactly 260 is not emitted.
      get {
        try { 
          return engine.Oy();
        }catch (CbfsException e7) {
          CBFSConnectCbfsException _ex = new CBFSConnectCbfsException(e7);
          throw _ex;
        }
      }
      set {
        try { 
          // No range check is made here, so zero, negative or very large lengths reach engine.Gw
          // unchanged. Any rejection the engine reports as CbfsException surfaces as
          // CBFSConnectCbfsException.
          engine.Gw(value);
        }catch (CbfsException e7) {
          CBFSConnectCbfsException _ex = new CBFSConnectCbfsException(e7);
          throw _ex;
        }
      }
    }

    /// The maximum file path length supported by the virtual filesystem.
    [Description("The maximum file path length supported by the virtual filesystem.")]
    [Category("CBFS"),Browsable(true),DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    [DefaultValue(32767)]
    public int MaxFilePathLength {
      get {
        try { 
          // Works like MaxFileNameLength but through a different pair of engine calls. Its
          // designer default is 32767, so the two limits serialize independently.
          return engine.OM();
        }catch (CbfsException e7) {
          CBFSConnectCbfsException _ex = new CBFSConnectCbfsException(e7);
          throw _ex;
        }
      }
      set {
        try { 
          // The int goes to engine.Gy unchecked. Nothing in this class keeps it larger than
          // MaxFileNameLength.
          engine.Gy(value);
        }catch (CbfsException e7) {
          CBFSConnectCbfsException _ex = new CBFSConnectCbfsException(e7);
          throw _ex;
        }
      }
    }

    /// The maximum file size supported by the virtual filesystem.
    [Description("The maximum file size supported by the virtual filesystem.")]
    [Category("CBFS"),Browsable(true),DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    [DefaultValue(0L)]
    public Int64 MaxFileSize {
      // The DefaultValue is written 0L so the attribute holds an Int64. With a plain 0 it would
      // box an Int32, the designer's equality test against this long property would never match,
      // and 0 would always be serialized.
      get {
        try { 
          return engine.OP();
        }catch (CbfsException e7) {
          CBFSConnectCbfsException _ex = new CBFSConnectCbfsException(e7);
          throw _ex;
        }
      }
      set {
        try { 
          // The 64-bit value passes to engine.GO unchanged; negative sizes are not filtered here.
          engine.GO(value);
        }catch (CbfsException e7) {
          CBFSConnectCbfsException _ex = new CBFSConnectCbfsException(e7);
          throw _ex;
        }
      }
    }

    /// Whether the metadata cache should be used.
    [Description("Whether the metadata cache should be used.")]
    [Category("CBFS"),Browsable(false),DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    [DefaultValue(true)]
    public bool MetadataCacheEnabled {
      get {
        try { 
          // The value is not cached in this class, so each read reflects the engine's state at
          // that moment.
          return engine.Oh();
        }catch (CbfsException e7) {
          CBFSConnectCbfsException _ex = new CBFSConnectCbfsException(e7);
          throw _ex;
        }
      }
      set {
        try { 
          // Enabling the cache and sizing it are separate calls. Setting this flag leaves
          // MetadataCacheSize untouched here, and the reverse is also true.
          engine.GE(value);
        }catch (CbfsException e7) {
          CBFSConnectCbfsException _ex = new CBFSConnectCbfsException(e7);
          throw _ex;
        }
      }
    }

    /// The size of the metadata cache.
    [DefaultValue(2048)]
    [Description("The size of the metadata cache.")]
    [Category("CBFS"),Browsable(false),DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public int MetadataCacheSize {
      get {
        try { 
          // Returned exactly as engine.Ot gives it. The DefaultValue of 2048 is a designer hint
          // and does not guarantee this number before it is set.
          return engine.Ot();
        }catch (CbfsException e7) {
          CBFSConnectCbfsException _ex = new CBFSConnectCbfsException(e7);
          throw _ex;
        }
      }
      set {
        try { 
          // No bounds check is made here; zero or negative sizes are passed to engine.GS as given.
          engine.GS(value);
        }catch (CbfsException e7) {
          CBFSConnectCbfsException _ex = new CBFSConnectCbfsException(e7);
          throw _ex;
        }
      }
    }

    /// Collection of mounting points for the virtual drive.
    [Description("Collection of mounting points for the virtual drive.")]
    [Category("CBFS"),Browsable(false),DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    public MountingPointList MountingPoints {
      get {
        try { 
          // Like the access rule lists, each read wraps engine.yu in a new MountingPointList.
          // Mounting points are added through AddMountingPoint, which calls a different engine
          // method.
          return new MountingPointList(engine.yu(), true) as MountingPointList;
        }catch (CbfsException e7) {
          CBFSConnectCbfsException _ex = new CBFSConnectCbfsException(e7);
          throw _ex;
        }
      }
    }

    /// Whether the nonexistent files cache should be used.
    [Description("Whether the nonexistent files cache should be used.")]
    [Category("CBFS"),Browsable(false),DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    [DefaultValue(false)]
    public bool NonExistentFilesCacheEnabled {
      get {
        try { 
          // This pair mirrors the metadata cache properties. The enable flag goes through
          // engine.KV and the size through engine.KG, each forwarded without checks.
          return engine.Ou();
        }catch (CbfsException e7) {
          CBFSConnectCbfsException _ex = new CBFSConnectCbfsException(e7);
          throw _ex;
        }
      }
      set {
        try { 
          engine.KV(value);
        }catch (CbfsException e7) {
          CBFSConnectCbfsException _ex = new CBFSConnectCbfsException(e7);
          throw _ex;
        }
      }
    }

    /// The size of the nonexistent files cache.
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    [Description("The size of the nonexistent files cache.")]
    [Category("CBFS"),Browsable(false)]
    [DefaultValue(2048)]
    public int NonExistentFilesCacheSize {
      get {
        try { 
          // Has the same 2048 designer default as the metadata cache size, but the value is held
          // behind a separate engine call.
          return engine.OG();
        }catch (CbfsException e7) {
          CBFSConnectCbfsException _ex = new CBFSConnectCbfsException(e7);
          throw _ex;
        }
      }
      set {
        try { 
          engine.KG(value);
        }catch (CbfsException e7) {
          CBFSConnectCbfsException _ex = new CBFSConnectCbfsException(e7);
          throw _ex;
        }
      }
    }

    /// Collection of information about the objects in the virtual drive that are currently open.
    [Category("CBFS"),Browsable(false),DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    [Description("Collection of information about the objects in the virtual drive that are currently open.")]
    public OpenFileList OpenFiles {
      get {
        try { 
          // A new OpenFileList wraps engine.yG on each read. The snapshot method summaries
          // describe filling it with CreateOpenedFilesSnapshot and ending with
          // CloseOpenedFilesSnapshot, so read it between those two calls.
          return new OpenFileList(engine.yG(), true) as OpenFileList;
        }catch (CbfsException e7) {
          CBFSConnectCbfsException _ex = new CBFSConnectCbfsException(e7);
          throw _ex;
        }
      }
    }

    /// The number of handles to filesystem objects in the virtual drive that are currently open.
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    [Description("The number of handles to filesystem objects in the virtual drive that are currently open.")]
    [Category("CBFS")]
    [DefaultValue(0)]
    [ReadOnly(true)]
    [Browsable(false)]
    public int OpenHandlesCount {
      get {
        try { 
          // Read-only through the lack of a set accessor. The descriptions distinguish handles
          // from objects, so this count and OpenObjectsCount need not be equal.
          return engine.OW();
        }catch (CbfsException e7) {
          CBFSConnectCbfsException _ex = new CBFSConnectCbfsException(e7);
          throw _ex;
        }
      }
    }

    /// The number of filesystem objects in the virtual drive that are currently open.
    [DefaultValue(0)]
    [ReadOnly(true)]
    [Description("The number of filesystem objects in the virtual drive that are currently open.")]
    [Category("CBFS"),Browsable(false),DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public int OpenObjectsCount {
      get {
        try { 
          // Reading this and OpenHandlesCount one after the other makes two separate engine calls,
          // so the pair is not read atomically.
          return engine.OJ();
        }catch (CbfsException e7) {
          CBFSConnectCbfsException _ex = new CBFSConnectCbfsException(e7);
          throw _ex;
        }
      }
    }

    /// Whether process access restrictions are enabled.
    [DefaultValue(false)]
    [Description("Whether process access restrictions are enabled.")]
    [Category("CBFS"),Browsable(false),DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool ProcessRestrictionsEnabled {
      get {
        try { 
          // Only the on/off switch lives here. Rules are added by AddDeniedProcess and
          // AddGrantedProcess through other engine calls, and setting this property does not touch
          // those lists in this class.
          return engine.OL();
        }catch (CbfsException e7) {
          CBFSConnectCbfsException _ex = new CBFSConnectCbfsException(e7);
          throw _ex;
        }
      }
      set {
        try { 
          engine.KF(value);
        }catch (CbfsException e7) {
          CBFSConnectCbfsException _ex = new CBFSConnectCbfsException(e7);
          throw _ex;
        }
      }
    }

    /// Whether non-intersecting operations against the same file should execute serially or in parallel.
    [Description("Whether non-intersecting operations against the same file should execute serially or in parallel.")]
    [Category("CBFS"),Browsable(true),DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    [DefaultValue(true)]
    public bool SerializeAccess {
      get {
        try { 
          // Its designer default is true, while SerializeEvents defaults to false; the two are
          // separate settings read through different engine calls.
          return engine.Oi();
        }catch (CbfsException e7) {
          CBFSConnectCbfsException _ex = new CBFSConnectCbfsException(e7);
          throw _ex;
        }
      }
      set {
        try { 
          engine.Kl(value);
        }catch (CbfsException e7) {
          CBFSConnectCbfsException _ex = new CBFSConnectCbfsException(e7);
          throw _ex;
        }
      }
    }

    /// Whether events should be fired on a single worker thread, or many.
    [Description("Whether events should be fired on a single worker thread, or many.")]
    [Category("CBFS"),Browsable(true),DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    [DefaultValue(false)]
    public bool SerializeEvents {
      get {
        try { 
          return engine.Oa();
        }catch (CbfsException e7) {
          CBFSConnectCbfsException _ex = new CBFSConnectCbfsException(e7);
          throw _ex;
        }
      }
      set {
        try { 
          // The flag is forwarded at once to engine.KH. Nothing in this class starts or stops
          // worker threads itself.
          engine.KH(value);
        }catch (CbfsException e7) {
          CBFSConnectCbfsException _ex = new CBFSConnectCbfsException(e7);
          throw _ex;
        }
      }
    }

    /// The characteristic flags to create the virtual drive with.
    [Description("The characteristic flags to create the virtual drive with.")]
    [Category("CBFS"),Browsable(false),DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    [DefaultValue(16)]
    public int StorageCharacteristics {
      get {
        try { 
          // A plain int with no flag enum, so no bit pattern is named or checked in this class.
          return engine.OV();
        }catch (CbfsException e7) {
          CBFSConnectCbfsException _ex = new CBFSConnectCbfsException(e7);
          throw _ex;
        }
      }
      set {
        try { 
          // Any int reaches engine.Kn unvalidated.
          engine.Kn(value);
        }catch (CbfsException e7) {
          CBFSConnectCbfsException _ex = new CBFSConnectCbfsException(e7);
          throw _ex;
        }
      }
    }

    /// The GUID to create the virtual drive with.
    [Description("The GUID to create the virtual drive with.")]
    [Category("CBFS"),Browsable(false),DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    [DefaultValue("")]
    public string StorageGUID {
      get {
        try { 
          // The GUID is handled as a string, not System.Guid, so its format is not checked by this
          // class, and the as cast can yield null.
          return engine.Ob() as string;
        }catch (CbfsException e7) {
          CBFSConnectCbfsException _ex = new CBFSConnectCbfsException(e7);
          throw _ex;
        }
      }
      set {
        try { 
          // The string goes to engine.Kp as given. Braces, letter case or a malformed value are
          // not normalized or rejected here.
          engine.Kp(value);
        }catch (CbfsException e7) {
          CBFSConnectCbfsException _ex = new CBFSConnectCbfsException(e7);
          throw _ex;
        }
      }
    }

    /// Whether a virtual drive has been created.
    [ReadOnly(true)]
    [Description("Whether a virtual drive has been created.")]
    [Category("CBFS"),Browsable(false),DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    [DefaultValue(false)]
    public bool StoragePresent {
      get {
        try { 
          // This class does not track storage creation itself; each read asks engine.OX.
          return engine.OX();
        }catch (CbfsException e7) {
          CBFSConnectCbfsException _ex = new CBFSConnectCbfsException(e7);
          throw _ex;
        }
      }
    }

    /// The type of virtual drive to create.
    [Description("The type of virtual drive to create.")]
    [Category("CBFS"),Browsable(false),DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    [DefaultValue(0)]
    public int StorageType {
      get {
        try { 
          // StorageType is a plain int rather than an enum, so unlike FileCache no cast is
          // involved and the value passes through without conversion.
          return engine.Os();
        }catch (CbfsException e7) {
          CBFSConnectCbfsException _ex = new CBFSConnectCbfsException(e7);
          throw _ex;
        }
      }
      set {
        try { 
          engine.KT(value);
        }catch (CbfsException e7) {
          CBFSConnectCbfsException _ex = new CBFSConnectCbfsException(e7);
          throw _ex;
        }
      }
    }

    /// Whether the virtual filesystem supports the ChangeTime file attribute.
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    [Description("Whether the virtual filesystem supports the ChangeTime file attribute.")]
    [Category("CBFS"),Browsable(false)]
    [DefaultValue(false)]
    public bool SupportChangeTimeAttribute {
      get {
        try { 
          // Like the other Support* and Use* flags, this is a direct bool pass-through with no
          // local state.
          return engine.OF();
        }catch (CbfsException e7) {
          CBFSConnectCbfsException _ex = new CBFSConnectCbfsException(e7);
          throw _ex;
        }
      }
      set {
        try { 
          engine.KJ(value);
        }catch (CbfsException e7) {
          CBFSConnectCbfsException _ex = new CBFSConnectCbfsException(e7);
          throw _ex;
        }
      }
    }

    /// Whether the virtual filesystem supports the LastAccessTime file attribute.
    [Description("Whether the virtual filesystem supports the LastAccessTime file attribute.")]
    [Category("CBFS"),Browsable(false),DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    [DefaultValue(true)]
    public bool SupportLastAccessTimeAttribute {
      get {
        try { 
          // Hidden from the designer, so it is set only from code. Its DefaultValue is true, while
          // the ChangeTime flag's is false.
          return engine.On();
        }catch (CbfsException e7) {
          CBFSConnectCbfsException _ex = new CBFSConnectCbfsException(e7);
          throw _ex;
        }
      }
      set {
        try { 
          engine.Kw(value);
        }catch (CbfsException e7) {
          CBFSConnectCbfsException _ex = new CBFSConnectCbfsException(e7);
          throw _ex;
        }
      }
    }

    /// Whether the virtual filesystem supports ODX (Offloaded Data Transfer) operations.
    [Description("Whether the virtual filesystem supports ODX (Offloaded Data Transfer) operations.")]
    [Category("CBFS"),DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    [DefaultValue(false)]
    [Browsable(false)]
    public bool SupportODXReadWrite {
      get {
        try { 
          // The bool is forwarded on its own. No other flag is consulted, so combinations are not
          // validated in this class.
          return engine.Od();
        }catch (CbfsException e7) {
          CBFSConnectCbfsException _ex = new CBFSConnectCbfsException(e7);
          throw _ex;
        }
      }
      set {
        try { 
          engine.Ky(value);
        }catch (CbfsException e7) {
          CBFSConnectCbfsException _ex = new CBFSConnectCbfsException(e7);
          throw _ex;
        }
      }
    }

    /// Stores application-defined data specific to this instance of the component.
    [DefaultValue(0L)]
    [Description("Stores application-defined data specific to this instance of the component.")]
    [Category("CBFS"),Browsable(false),DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Int64 Tag {
      get {
        try { 
          // Tag is not used anywhere else in this class; it is read through engine.OK and written
          // through engine.KO, with no copy kept here.
          return engine.OK();
        }catch (CbfsException e7) {
          CBFSConnectCbfsException _ex = new CBFSConnectCbfsException(e7);
          throw _ex;
        }
      }
      set {
        try { 
          // Any Int64, including 0 or negative values, is accepted here without checks.
          engine.KO(value);
        }catch (CbfsException e7) {
          CBFSConnectCbfsException _ex = new CBFSConnectCbfsException(e7);
          throw _ex;
        }
      }
    }

    /// Whether the virtual filesystem supports alternate data streams.
    [Description("Whether the virtual filesystem supports alternate data streams.")]
    [Category("CBFS"),DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    [Browsable(true)]
    [DefaultValue(false)]
    public bool UseAlternateDataStreams {
      get {
        try { 
          return engine.Oc();
        }catch (CbfsException e7) {
          CBFSConnectCbfsException _ex = new CBFSConnectCbfsException(e7);
          throw _ex;
        }
      }
      set {
        try { 
          engine.KE(value);
        }catch (CbfsException e7) {
          CBFSConnectCbfsException _ex = new CBFSConnectCbfsException(e7);
          throw _ex;
        }
      }
    }

    /// Whether the virtual filesystem is case-sensitive, or just case-preserving.
    [Description("Whether the virtual filesystem is case-sensitive, or just case-preserving.")]
    [Category("CBFS"),Browsable(true),DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    [DefaultValue(false)]
    public bool UseCaseSensitiveFileNames {
      get {
        try { 
          // Reports the filesystem's case setting only. FileMatchesMask does not consult it and
          // takes its own caseSensitive argument.
          return engine.Oz();
        }catch (CbfsException e7) {
          CBFSConnectCbfsException _ex = new CBFSConnectCbfsException(e7);
          throw _ex;
        }
      }
      set {
        try { 
          engine.KS(value);
        }catch (CbfsException e7) {
          CBFSConnectCbfsException _ex = new CBFSConnectCbfsException(e7);
          throw _ex;
        }
      }
    }

    /// Whether the IsDirectoryEmpty event should be used.
    [Description("Whether the IsDirectoryEmpty event should be used.")]
    [Category("CBFS"),Browsable(true),DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    [DefaultValue(true)]
    public bool UseDirectoryEmptyCheck {
      get {
        try { 
          // Designer default is true; each read queries engine.yQ afresh.
          return engine.yQ();
        }catch (CbfsException e7) {
          CBFSConnectCbfsException _ex = new CBFSConnectCbfsException(e7);
          throw _ex;
        }
      }
      set {
        try { 
          engine.Kb(value);
        }catch (CbfsException e7) {
          CBFSConnectCbfsException _ex = new CBFSConnectCbfsException(e7);
          throw _ex;
        }
      }
    }

    /// Whether the virtual filesystem supports disk quotas.
    [Description("Whether the virtual filesystem supports disk quotas.")]
    [Category("CBFS"),Browsable(true),DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    [DefaultValue(false)]
    public bool UseDiskQuotas {
      get {
        try { 
          return engine.yO();
        }catch (CbfsException e7) {
          CBFSConnectCbfsException _ex = new CBFSConnectCbfsException(e7);
          throw _ex;
        }
      }
      set {
        try { 
          engine.Kx(value);
        }catch (CbfsException e7) {
          CBFSConnectCbfsException _ex = new CBFSConnectCbfsException(e7);
          throw _ex;
        }
      }
    }

    /// Whether the virtual filesystem supports hard links.
    [Description("Whether the virtual filesystem supports hard links.")]
    [Category("CBFS"),DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    [Browsable(true)]
    [DefaultValue(false)]
    public bool UseHardLinks {
      get {
        try { 
          return engine.yy();
        }catch (CbfsException e7) {
          CBFSConnectCbfsException _ex = new CBFSConnectCbfsException(e7);
          throw _ex;
        }
      }
      set {
        try { 
          engine.Km(value);
        }catch (CbfsException e7) {
          CBFSConnectCbfsException _ex = new CBFSConnectCbfsException(e7);
          throw _ex;
        }
      }
    }

    /// Whether the virtual filesystem supports reparse points.
    [Category("CBFS"),Browsable(true),DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    [DefaultValue(false)]
    [Description("Whether the virtual filesystem supports reparse points.")]
    public bool UseReparsePoints {
      get {
        try { 
          return engine.yM();
        }catch (CbfsException e7) {
          CBFSConnectCbfsException _ex = new CBFSConnectCbfsException(e7);
          throw _ex;
        }
      }
      set {
        try { 
          engine.KZ(value);
        }catch (CbfsException e7) {
          CBFSConnectCbfsException _ex = new CBFSConnectCbfsException(e7);
          throw _ex;
        }
      }
    }

    /// Whether the virtual filesystem supports short (8.3) filenames.
    [Description("Whether the virtual filesystem supports short (8.3) filenames.")]
    [Category("CBFS"),Browsable(true),DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    [DefaultValue(false)]
    public bool UseShortFileNames {
      get {
        try { 
          // The getter calls engine.yP and the setter calls engine.rV. Getter and setter pairs
          // throughout use unrelated engine method names, so trace each call separately.
          return engine.yP();
        }catch (CbfsException e7) {
          CBFSConnectCbfsException _ex = new CBFSConnectCbfsException(e7);
          throw _ex;
        }
      }
      set {
        try { 
          engine.rV(value);
        }catch (CbfsException e7) {
          CBFSConnectCbfsException _ex = new CBFSConnectCbfsException(e7);
          throw _ex;
        }
      }
    }

    /// Whether the virtual filesystem supports Windows' ACL-based security mechanisms.
    [Description("Whether the virtual filesystem supports Windows' ACL-based security mechanisms.")]
    [Category("CBFS"),Browsable(true),DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    [DefaultValue(false)]
    public bool UseWindowsSecurity {
      get {
        try { 
          return engine.yh();
        }catch (CbfsException e7) {
          CBFSConnectCbfsException _ex = new CBFSConnectCbfsException(e7);
          throw _ex;
        }
      }
      set {
        try { 
          // Forwarded as is; this class keeps no security state of its own.
          engine.rG(value);
        }catch (CbfsException e7) {
          CBFSConnectCbfsException _ex = new CBFSConnectCbfsException(e7);
          throw _ex;
        }
      }
    }


    /// Record a process which should be denied access.
    public void AddDeniedProcess(string processFileName, int processId, bool childProcesses, int desiredAccess)
    {
      try {
        // The four arguments go to engine.n in declaration order with no null or range checks. The
        // inline throw here behaves the same as the two-step form used elsewhere.
        engine.n(processFileName, processId, childProcesses, desiredAccess);
      }catch (CbfsException e) {
        throw new CBFSConnectCbfsException(e);
      }
    }

    /// Record a process which should be granted access.
    public void AddGrantedProcess(string processFileName, int processId, bool childProcesses, int desiredAccess)
    {
      try { 
        // Same argument order as AddDeniedProcess, but sent to engine.F. What happens when one
        // process appears in both lists is not decided in this class.
        engine.F(processFileName, processId, childProcesses, desiredAccess);
      }catch (CbfsException e7) {
        CBFSConnectCbfsException _ex = new CBFSConnectCbfsException(e7);
        throw _ex;
      }
    }

    /// <summary>
    /// Forwards the mount point string, flags and authenticationId to engine.V unchanged. The point
    /// is not recorded in this class, so a MountingPointList obtained earlier is not updated by
    /// this code.
    /// </summary>
    public void AddMountingPoint(string mountingPoint, int flags, Int64 authenticationId)
    {
      try {
        engine.V(mountingPoint, flags, authenticationId);
      }catch (CbfsException e) {
        throw new CBFSConnectCbfsException(e);
      }
    }

    /// Ends the current opened files snapshot operation.
    public void CloseOpenedFilesSnapshot()
    {
      try {
        // Calls engine.yR with no arguments. OpenFileList objects created earlier are not
        // invalidated by this class.
        engine.yR();
      }catch (CbfsException e) {
        throw new CBFSConnectCbfsException(e);
      }
    }

    /// Set or retrieve a configuration setting for the component.
    public string Config(String configurationString)
    {
      // NodeID is answered by NativeInfo.p before the try block, so it never reaches engine.rK,
      // and an exception from NativeInfo.p is not converted. The == test is ordinal and
      // case-sensitive, so "nodeid" goes to the engine instead.
      if (configurationString == "NodeID") return NativeInfo.p();
      try {
        // Every other key, including null, is handed to engine.rK. The as cast returns null rather
        // than throwing if the result is not a string.
        return engine.rK(configurationString) as string;
      }catch (CbfsException e7) {
        CBFSConnectCbfsException _ex = new CBFSConnectCbfsException(e7);
        throw _ex;
      }
    }

    /// Start acquiring information about open file objects for later retrieval from OpenFiles.
    public void CreateOpenedFilesSnapshot()
    {
      try {
        // Takes no arguments; whatever the snapshot holds is kept in engine state, not in this
        // class.
        engine.yW();
      }catch (CbfsException e) {
        throw new CBFSConnectCbfsException(e);
      }
    }

    /// Creates the virtual drive storage device.
    public void CreateStorage()
    {
      try {
        // Takes no arguments, so everything engine.yJ needs must already be in the engine. By
        // their descriptions, StorageType, StorageGUID and StorageCharacteristics are used when
        // creating the drive, so set them first.
        engine.yJ();
      }catch (CbfsException e) {
        throw new CBFSConnectCbfsException(e);
      }
    }

    public void DeleteStorage(bool forceUnmount)
    {
      try {
        // forceUnmount is forwarded as is. This method does not remove mounting points itself; any
        // unmounting happens inside engine.rr.
        engine.rr(forceUnmount);
      }catch (CbfsException e) {
        throw new CBFSConnectCbfsException(e);
      }
    }

    /// Disables the route cache.
    public void DisableRouteCache(bool invalidateRoutedFiles)
    {
      try {
        // No route cache state is kept in this class. A call when the cache was never enabled goes
        // to engine.rq like any other.
        engine.rq(invalidateRoutedFiles);
      }catch (CbfsException e) {
        throw new CBFSConnectCbfsException(e);
      }
    }

    /// Enables the route cache.
    public void EnableRouteCache(string location, int flags)
    {
      try {
        // location and flags go unchanged to engine.uv; neither is checked for null or range here.
        engine.uv(location, flags);
      }catch (CbfsException e) {
        throw new CBFSConnectCbfsException(e);
      }
    }
    
    /// Returns true if a file name will match a comparison mask.
    public bool FileMatchesMask(string mask, string fileName, bool caseSensitive)
    {
      try {
        // caseSensitive is used as given and UseCaseSensitiveFileNames is not read. A caller
        // matching names for the virtual drive must pass that setting explicitly if it should
        // apply.
        return engine.g(mask, fileName, caseSensitive);
      }catch (CbfsException e7) {
        CBFSConnectCbfsException _ex = new CBFSConnectCbfsException(e7);
        throw _ex;
      }
    }
    
    /// Retrieves the current status of the driver corresponding to the given productGUID.
    public int GetDriverStatus(string productGUID, int module)
    {
      try {
        // The int status from engine.ua is returned without mapping to any enum. productGUID and
        // module are not checked here.
        return engine.ua(productGUID, module);
      }catch (CbfsException e7) {
        CBFSConnectCbfsException _ex = new CBFSConnectCbfsException(e7);
        throw _ex;
      }
    }
  }

}
