/*
 * Converts between managed DevBroadcast* objects and variable-length native blocks. Each block
 * begins with a 12-byte header of size, type and reserved ints, then type-specific data and a
 * null-terminated UTF-16 string. Managed-to-native chooses a private W class for the managed type,
 * sizes the block with SizeOf, allocates it with AllocHGlobal and writes it field by field;
 * CleanUpNativeData frees that block. Native-to-managed reads the header, copies dbcc_size raw
 * bytes, then dispatches on the type to the matching W reader, falling back to a plain
 * DevBroadcastHeader. The public DevBroadcast* classes and DevBroadcastEventArgs carry the decoded
 * data to event handlers.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace MsrLib {
  internal class DevBroadcastMarshaler : ICustomMarshaler {
    public DevBroadcastMarshaler() {
    }
    public DevBroadcastMarshaler(string cookie) {
      _cookie = cookie;
    }
    string _cookie;
    /// <summary>
    /// Returns a new instance for each call, in the static GetInstance(string) form that custom
    /// marshalers are looked up by.
    /// </summary>
    public static ICustomMarshaler GetInstance(string cookie) {
      return new DevBroadcastMarshaler(cookie);
    }

    /// <summary>
    /// Adds through long so the offsets stay correct with 64-bit pointers.
    /// </summary>
    private static IntPtr PtrAdd(IntPtr a, int b) { return (IntPtr)(((long)(IntPtr)a) + b); }
    private static IntPtr PtrAdd(IntPtr a, IntPtr b) { return (IntPtr)(((long)(IntPtr)a) + ((long)(IntPtr)b)); }

    #region ICustomMarshaler
    public void CleanUpManagedData(object ManagedObj) {
      /*NOP*/
    }

    /// <summary>
    /// Frees blocks from MarshalToNative. Zero, which is returned for null input, is ignored.
    /// </summary>
    public void CleanUpNativeData(IntPtr pNativeData) {
      if(pNativeData == IntPtr.Zero) { return; }
      Marshal.FreeHGlobal(pNativeData);
    }

    /// <summary>
    /// The block length depends on the string, so no fixed size is reported.
    /// </summary>
    public int GetNativeDataSize() {
      return -1;
    }

    /// <summary>
    /// Dispatches on the runtime type. Any other type, including a bare DevBroadcastHeader, throws
    /// NotSupportedException.
    /// </summary>
    public IntPtr MarshalManagedToNative(object ManagedObj) {
      if(ManagedObj == null) { return IntPtr.Zero; }
      if(ManagedObj is DevBroadcastDeviceInterface) {
        return this.MarshalManagedToNative((DevBroadcastDeviceInterface)ManagedObj);
      }
      if(ManagedObj is DevBroadcastPort) {
        return this.MarshalManagedToNative((DevBroadcastPort)ManagedObj);
      }
      if(ManagedObj is DevBroadcastUserDefined) {
        return this.MarshalManagedToNative((DevBroadcastUserDefined)ManagedObj);
      }
      throw new NotSupportedException(string.Format("Cannot marshal objects of type {0}", ManagedObj.GetType()));
    }

    public IntPtr MarshalManagedToNative(DevBroadcastDeviceInterface ManagedObj) {
      if(ManagedObj == null) { return IntPtr.Zero; }
      return this.MarshalToNative(new DevBroadcastDeviceInterfaceW(ManagedObj));
    }
    /// <summary>
    /// The allocation is sized by SizeOf before any write, and the caller owns the returned block
    /// until CleanUpNativeData frees it.
    /// </summary>
    private IntPtr MarshalToNative(DevBroadcastHeaderW s) {
      int cb = s.SizeOf();
      IntPtr p = Marshal.AllocHGlobal(cb);
      s.MarshalToNative(p);
      return p;
    }
    public IntPtr MarshalManagedToNative(DevBroadcastUserDefined ManagedObj) {
      if(ManagedObj == null) { return IntPtr.Zero; }
      return this.MarshalToNative(new DevBroadcastUserDefinedW(ManagedObj));
    }
    public IntPtr MarshalManagedToNative(DevBroadcastPort ManagedObj) {
      if(ManagedObj == null) { return IntPtr.Zero; }
      return this.MarshalToNative(new DevBroadcastPortW(ManagedObj));
    }
    /// <summary>
    /// The header is read first to learn the size and type. The raw copy takes dbcc_size bytes from
    /// the start of the block, header included, and is kept as RawData.
    /// </summary>
    public object MarshalNativeToManaged(IntPtr pNativeData) {
      if(pNativeData == IntPtr.Zero) { return null; }

      DevBroadcastHeaderW hdr = (DevBroadcastHeaderW)Marshal.PtrToStructure(pNativeData, typeof(DevBroadcastHeaderW));
      DevBroadcastType type = (DevBroadcastType)hdr.dbcc_devicetype;
      byte[] rawData = new byte[hdr.dbcc_size];
      Marshal.Copy(pNativeData, rawData, 0, rawData.Length);

      switch(type) {
        case DevBroadcastType.DeviceInterface:
          return MarshalNativeToManaged_DevBroadcastDeviceInterface(type, rawData, pNativeData);
        case DevBroadcastType.Port:
          return MarshalNativeToManaged_DevBroadcastPort(type, rawData, pNativeData);
        case DevBroadcastType.UserDefined:
          return MarshalNativeToManaged_DevBroadcastUserDefined(type, rawData, pNativeData);
        // Unrecognized types keep only their type and raw bytes.
        default:
          return new DevBroadcastHeader(type, rawData);
      }
    }
    private DevBroadcastPort MarshalNativeToManaged_DevBroadcastPort(
      DevBroadcastType type, byte[] rawData, IntPtr pNativeData) {
      DevBroadcastPortW w = new DevBroadcastPortW();
      w.MarshalFromNative(pNativeData);
      return new DevBroadcastPort(type, rawData, w.dbcp_name);
    }
    private DevBroadcastDeviceInterface MarshalNativeToManaged_DevBroadcastDeviceInterface(
      DevBroadcastType type, byte[] rawData, IntPtr pNativeData) {
      DevBroadcastDeviceInterfaceW w = new DevBroadcastDeviceInterfaceW();
      w.MarshalFromNative(pNativeData);
      return new DevBroadcastDeviceInterface(type, rawData, w.dbcc_classguid, w.dbcc_name);
    }
    private DevBroadcastUserDefined MarshalNativeToManaged_DevBroadcastUserDefined(
      DevBroadcastType type, byte[] rawData, IntPtr pNativeData) {
      DevBroadcastUserDefinedW w = new DevBroadcastUserDefinedW();
      w.MarshalFromNative(pNativeData);
      return new DevBroadcastUserDefined(type, rawData, w.dubd_szName);
    }
    #endregion ICustomMarshaler

    #region Native structures
    /// <summary>
    /// Header layout: three ints at offsets 0, 4 and 8, giving the 12-byte HeaderSize that
    /// subclasses add their data after. MarshalToNative writes SizeOf() at offset 0 rather than
    /// dbcc_size, so the -1 set by the copy constructor never reaches native memory.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private class DevBroadcastHeaderW {
      protected const int HeaderSize = 12;

      public int dbcc_size;
      public int dbcc_devicetype;
      public int dbcc_reserved;

      public virtual void MarshalToNative(IntPtr p) {
        Marshal.WriteInt32(p, 0, SizeOf());
        Marshal.WriteInt32(p, 4, dbcc_devicetype);
        Marshal.WriteInt32(p, 8, dbcc_reserved);
      }
      public virtual void MarshalFromNative(IntPtr p) {
        dbcc_size = Marshal.ReadInt32(p, 0);
        dbcc_devicetype = Marshal.ReadInt32(p, 4);
        dbcc_reserved = Marshal.ReadInt32(p, 8);
      }
      public virtual int SizeOf() { return HeaderSize; }

      public DevBroadcastHeaderW() { }
      public DevBroadcastHeaderW(DevBroadcastHeader orig) {
        dbcc_size = -1;
        dbcc_devicetype = (int)orig.Type;
        dbcc_reserved = 0;
      }

      /// <summary>
      /// UTF-16 encoding of one null character: 2 bytes appended after each string.
      /// </summary>
      protected static readonly byte[] NullTerminator = Encoding.Unicode.GetBytes("\0");
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private class DevBroadcastPortW : DevBroadcastHeaderW {
      public string dbcp_name = "";

      /// <summary>
      /// Header, name bytes and terminator, with a floor of 16. Example: name "ABCD" gives 12 + 8 +
      /// 2 = 22; an empty or null name gives 14, raised to 16.
      /// </summary>
      public override int SizeOf() {
        int sz = HeaderSize
          + (dbcp_name == null ? 0 : Encoding.Unicode.GetBytes(dbcp_name).Length)
          + NullTerminator.Length;
        return sz < 16 ? 16 : sz;
      }
      /// <summary>
      /// The name is read from offset 12 up to the first null character.
      /// </summary>
      public override void MarshalFromNative(IntPtr p) {
        base.MarshalFromNative(p);
        // now, dbcp_name...
        p = PtrAdd(p, 12); // HeaderSize
        dbcp_name = Marshal.PtrToStringUni(p);
      }
      /// <summary>
      /// Writes in the same order and byte counts that SizeOf added up, so the writes stay inside
      /// the allocated block.
      /// </summary>
      public override void MarshalToNative(IntPtr p) {
        base.MarshalToNative(p);

        p = PtrAdd(p, 12);
        if(dbcp_name != null) {
          byte[] b = Encoding.Unicode.GetBytes(dbcp_name);
          Marshal.Copy(b, 0, p, b.Length);
          p = PtrAdd(p, b.Length);
        }
        Marshal.Copy(NullTerminator, 0, p, NullTerminator.Length);
      }

      public DevBroadcastPortW() { }
      public DevBroadcastPortW(DevBroadcastPort orig)
        : base(orig) {
        dbcp_name = orig.Name;
      }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private class DevBroadcastDeviceInterfaceW : DevBroadcastHeaderW {
      public Guid dbcc_classguid;
      public string dbcc_name = "";

      /// <summary>
      /// Header, 16-byte GUID, name bytes and terminator, with a floor of 32. Example: name "ab"
      /// gives 12 + 16 + 4 + 2 = 34; an empty name gives 30, raised to 32.
      /// </summary>
      public override int SizeOf() {
        int sz = 12 + 16
          + (dbcc_name == null ? 0 : Encoding.Unicode.GetBytes(dbcc_name).Length)
          + NullTerminator.Length;
        return sz < 32 ? 32 : sz;
      }
      /// <summary>
      /// The GUID is read at offset 12 and the name from offset 28 to its null.
      /// </summary>
      public override void MarshalFromNative(IntPtr p) {
        base.MarshalFromNative(p);
        // now, dbcc_classguid and dbcc_name...
        p = PtrAdd(p, HeaderSize);
        dbcc_classguid = (Guid)Marshal.PtrToStructure(p, typeof(Guid));
        dbcc_name = Marshal.PtrToStringUni(PtrAdd(p, 16));
      }
      public override void MarshalToNative(IntPtr p) {
        base.MarshalToNative(p);

        p = PtrAdd(p, HeaderSize);
        // Writes the 16 GUID bytes directly after the header; false means nothing at the target is
        // freed first.
        Marshal.StructureToPtr(dbcc_classguid, p, false);
        p = PtrAdd(p, 16);
        if(dbcc_name != null) {
          byte[] b = Encoding.Unicode.GetBytes(dbcc_name);
          Marshal.Copy(b, 0, p, b.Length);
          p = PtrAdd(p, b.Length);
        }
        Marshal.Copy(NullTerminator, 0, p, NullTerminator.Length);
      }

      public DevBroadcastDeviceInterfaceW() { }
      public DevBroadcastDeviceInterfaceW(DevBroadcastDeviceInterface orig)
        : base(orig) {
        dbcc_classguid = orig.ClassGuid;
        dbcc_name = orig.Name;
      }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private class DevBroadcastUserDefinedW : DevBroadcastHeaderW {
      public string dubd_szName = "";

      /// <summary>
      /// Same layout and 16-byte floor as the port form: header, then the name and its terminator.
      /// </summary>
      public override int SizeOf() {
        int sz = HeaderSize
          + (dubd_szName == null ? 0 : Encoding.Unicode.GetBytes(dubd_szName).Length)
          + NullTerminator.Length;
        return sz < 16 ? 16 : sz;
      }
      public override void MarshalFromNative(IntPtr p) {
        base.MarshalFromNative(p);
        // now, dubd_szName...
        p = PtrAdd(p, 12); // HeaderSize
        dubd_szName = Marshal.PtrToStringUni(p);
      }
      public override void MarshalToNative(IntPtr p) {
        base.MarshalToNative(p);

        p = PtrAdd(p, 12);
        if(dubd_szName != null) {
          byte[] b = Encoding.Unicode.GetBytes(dubd_szName);
          Marshal.Copy(b, 0, p, b.Length);
          p = PtrAdd(p, b.Length);
        }
        Marshal.Copy(NullTerminator, 0, p, NullTerminator.Length);
      }

      public DevBroadcastUserDefinedW() { }
      public DevBroadcastUserDefinedW(DevBroadcastUserDefined orig)
        : base(orig) {
        dubd_szName = orig.Name;
      }
    }
    #endregion Native structures
  }

  #region Callback Support
  [Serializable]
  internal class DevBroadcastEventArgs : System.ComponentModel.CancelEventArgs {
    private DeviceEventType _eventType;
    private DevBroadcastHeader _eventData;

    public bool CanCancel {
      get { return _eventType == DeviceEventType.DeviceQueryRemove || _eventType == DeviceEventType.QueryChangeConfig; }
    }

    public DevBroadcastEventArgs(DeviceEventType eventType, DevBroadcastHeader eventData) {
      _eventType = eventType;
      _eventData = eventData;
    }
    public DeviceEventType EventType { get { return _eventType; } }
    public DevBroadcastHeader EventData { get { return _eventData; } }
  }

  /// <summary>
  /// RawData holds the whole native block copied on read, header included. It is null for objects
  /// built in managed code through the parameterless or short constructors.
  /// </summary>
  internal class DevBroadcastHeader {
    private DevBroadcastType _type;
    private byte[] _rawData;

    public DevBroadcastHeader(DevBroadcastType type, byte[] rawData) {
      _type = type;
      _rawData = rawData;
    }

    public byte[] RawData { get { return _rawData; } set { _rawData = value; } }
    public DevBroadcastType Type { get { return _type; } set { _type = value; } }
  }

  internal class DevBroadcastPort : DevBroadcastHeader {
    private string _name;
    public DevBroadcastPort()
      : base(DevBroadcastType.Port, null) {
    }
    public DevBroadcastPort(DevBroadcastType type, byte[] rawData, string name)
      : base(type, rawData) {
      _name = name;
    }
    public string Name { get { return _name; } set { _name = value; } }

    public override string ToString() {
      return string.Format("Type={0}, Name={1}", Type, Name);
    }
  }

  internal class DevBroadcastUserDefined : DevBroadcastHeader {
    private string _name;
    public DevBroadcastUserDefined()
      : base(DevBroadcastType.UserDefined, null) {
    }
    public DevBroadcastUserDefined(DevBroadcastType type, byte[] rawData, string name)
      : base(type, rawData) {
      _name = name;
    }
    public string Name { get { return _name; } set { _name = value; } }

    public override string ToString() {
      return string.Format("Type={0}, Name={1}", Type, Name);
    }
  }

  internal class DevBroadcastDeviceInterface : DevBroadcastHeader {
    private Guid _classGuid;
    private string _name;
    public DevBroadcastDeviceInterface()
      : base(DevBroadcastType.DeviceInterface, null) {
    }
    /// <summary>
    /// Fixes the type to DeviceInterface and leaves RawData null, for building objects to marshal
    /// to native.
    /// </summary>
    public DevBroadcastDeviceInterface(Guid classGuid, string name)
      : this(DevBroadcastType.DeviceInterface, null, classGuid, name) {
    }
    public DevBroadcastDeviceInterface(DevBroadcastType type, byte[] rawData, Guid classGuid, string name)
      : base(type, rawData) {
      _classGuid = classGuid;
      _name = name;
    }
    public Guid ClassGuid { get { return _classGuid; } set { _classGuid = value; } }
    public string Name { get { return _name; } set { _name = value; } }

    public override string ToString() {
      return string.Format("Type={0}, Guid={1}, Name={2}", Type, ClassGuid, Name);
    }
  }
  #endregion Callback support
}
