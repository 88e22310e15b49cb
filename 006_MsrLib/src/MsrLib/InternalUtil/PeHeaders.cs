/*
 * Reads the PE headers of a module already loaded in the process: the DOS header, the file header,
 * one of the two optional header layouts, and the section table. FromAssembly takes the module's
 * base address and FromUnmanagedPtr walks the headers from there, copying each struct in turn with
 * FromMemory, which moves a byte offset forward by the struct's size. The optional header's magic
 * word picks the 32-bit or 64-bit layout, and only that one is filled. TimeStamp turns the
 * linker's TimeDateStamp into a DateTime. The nested structs mirror the Windows header layouts, so
 * their field order and sizes set every later offset.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace MsrLib.InternalUtil {
    internal class PeHeaders {
        const ushort IMAGE_NT_OPTIONAL_HDR32_MAGIC = 0x10b;
        /// <summary>
        /// Only this value is compared; any other magic word, 0x10b included, selects the 32-bit
        /// layout.
        /// </summary>
        const ushort IMAGE_NT_OPTIONAL_HDR64_MAGIC = 0x20b;

        /// <summary>
        /// Set once by Load; it tells callers which of optionalHeader32 or optionalHeader64 holds
        /// data, since the other one stays all zero.
        /// </summary>
        bool _is32bit;

        IMAGE_DOS_HEADER dosHeader;

        IMAGE_FILE_HEADER fileHeader;

        IMAGE_OPTIONAL_HEADER32 optionalHeader32;

        IMAGE_OPTIONAL_HEADER64 optionalHeader64;

        /// <summary>
        /// Sized from the file header's NumberOfSections, so it is empty when that count is zero.
        /// </summary>
        IMAGE_SECTION_HEADER[] imageSectionHeaders;

        /// <summary>
        /// Instances come only from the static factories, which fill every field through Load.
        /// </summary>
        private PeHeaders() {
        }

        /// <summary>
        /// Extract our assembly's header data.
        /// </summary>
        /// <remarks>
        /// This is invaluable for determining our build timestamp.
        /// 
        /// With time zones and build machines in different timezones,
        /// mucking with build dates, regions, daylight savings can all lead
        /// to incorrect build dates.
        /// 
        /// All of that is avoided by just using the timestamp that the linker prepared.
        /// 
        /// Transformations through UTC are necessary in order to show build
        /// dates in the user's local time.
        /// </remarks>
        public static PeHeaders FromAssembly(Assembly assembly) {
            // GetHINSTANCE gives the base address of the module as mapped in memory, which is
            // where the DOS header begins.
            IntPtr p = Marshal.GetHINSTANCE(assembly.ManifestModule);
            return FromUnmanagedPtr(p);
        }

        /// <summary>
        /// Extract PE headers from process memory.
        /// </summary>
        public static PeHeaders FromUnmanagedPtr(IntPtr memoryPtr) {
            var headers = new PeHeaders();
            // Offsets start at zero, so every read is relative to the module base.
            headers.Load(memoryPtr, 0);
            return headers;
        }

        void Load(Stream stream) {
            BinaryReader reader = new BinaryReader(stream);
            dosHeader = FromBinaryReader<IMAGE_DOS_HEADER>(reader, null);

            // Jumps from the DOS header to the offset it records, then the 32-bit read steps over
            // the 4-byte signature that precedes the file header.
            stream.Seek(dosHeader.e_lfanew, SeekOrigin.Begin);
            reader.ReadUInt32();

            fileHeader = FromBinaryReader<IMAGE_FILE_HEADER>(reader, null);
            var characteristics = reader.ReadUInt16();
            _is32bit = characteristics != IMAGE_NT_OPTIONAL_HDR64_MAGIC;
            var lookahead = new byte[] { (byte)(characteristics >> 8), (byte)(characteristics & 0xFF) };
            if (_is32bit)
                optionalHeader32 = FromBinaryReader<IMAGE_OPTIONAL_HEADER32>(reader, lookahead);
            else
                optionalHeader64 = FromBinaryReader<IMAGE_OPTIONAL_HEADER64>(reader, lookahead);

            imageSectionHeaders = new IMAGE_SECTION_HEADER[(int)fileHeader.NumberOfSections];
            for (int i = 0; i < imageSectionHeaders.Length; i++)
                imageSectionHeaders[i] = FromBinaryReader<IMAGE_SECTION_HEADER>(reader, null);
        }

        /// <summary>
        /// The index is a byte offset from memPtr; each FromMemory call reads at that offset and
        /// moves it past the struct just read.
        /// </summary>
        void Load(System.IntPtr memPtr, long index) {
            long initialIndex = index;

            dosHeader = FromMemory<IMAGE_DOS_HEADER>(memPtr, ref index);
            // e_lfanew is the offset of the 4-byte signature; adding 4 lands on the file header.
            // For example, with e_lfanew 0x80 the file header is read at 0x84 and, being 20 bytes,
            // leaves index at 0x98.
            index = initialIndex + (long)dosHeader.e_lfanew + 4;

            fileHeader = FromMemory<IMAGE_FILE_HEADER>(memPtr, ref index);

            // Reads the optional header's magic word without moving index, so the struct read
            // below starts at the same place and includes Magic as its first field.
            var characteristics = System.Runtime.InteropServices.Marshal.ReadInt16(new System.IntPtr(memPtr.ToInt64() + index));
            _is32bit = characteristics != IMAGE_NT_OPTIONAL_HDR64_MAGIC;

            // The 32-bit struct is 224 bytes and the 64-bit one 240, so after this step index
            // points just past the struct; in the example above that is 0x98 + 224 = 0x178 for a
            // 32-bit image.
            if (_is32bit)
                optionalHeader32 = FromMemory<IMAGE_OPTIONAL_HEADER32>(memPtr, ref index);
            else
                optionalHeader64 = FromMemory<IMAGE_OPTIONAL_HEADER64>(memPtr, ref index);

            // Section headers are read back to back from where the optional header struct ended,
            // 40 bytes each; three sections starting at 0x178 end at 0x1F0.
            imageSectionHeaders = new IMAGE_SECTION_HEADER[(int)fileHeader.NumberOfSections];
            for (int i = 0; i < imageSectionHeaders.Length; i++)
                imageSectionHeaders[i] = FromMemory<IMAGE_SECTION_HEADER>(memPtr, ref index);
        }

        /// <summary>
        /// Fills a buffer of the struct's marshaled size from the reader, then copies the bytes
        /// into a T.
        /// </summary>
        static T FromBinaryReader<T>(BinaryReader reader, Byte[] lookahead) {
            var raw = new byte[System.Runtime.InteropServices.Marshal.SizeOf(typeof(T))];

            int read = 0;
            if (lookahead != null) {
                Array.Copy(lookahead, raw, 0);
                read = lookahead.Length;
            }

            reader.Read(raw, read, raw.Length - read);
            // The buffer is pinned so its address stays fixed while PtrToStructure copies from it;
            // the handle is freed once the copy is made.
            var gch = System.Runtime.InteropServices.GCHandle.Alloc(raw, System.Runtime.InteropServices.GCHandleType.Pinned);

            var structure = (T)System.Runtime.InteropServices.Marshal.PtrToStructure(
                gch.AddrOfPinnedObject(), typeof(T));

            gch.Free();
            return structure;
        }

        /// <summary>
        /// Copy structures from process memory.
        /// </summary>
        public static T FromMemory<T>(System.IntPtr memPtr, ref long index) {
            // The struct is copied out of process memory, so later changes to that memory do not
            // reach the returned value.
            var t = (T)System.Runtime.InteropServices.Marshal.PtrToStructure(
                    new System.IntPtr(memPtr.ToInt64() + index), typeof(T));
            // Advancing by the marshaled size is what lets consecutive calls walk headers that sit
            // back to back.
            index += System.Runtime.InteropServices.Marshal.SizeOf(typeof(T));
            return t;
        }

        /// <summary>
        /// Whether the assembly is 32-bit or 64-bit.
        /// </summary>
        public bool Is32BitOptionalHeader {
            // True whenever the magic word is not 0x20b.
            get { return _is32bit; }
        }

        /// <summary>
        /// Contains information such as timestamp.
        /// </summary>
        public IMAGE_FILE_HEADER FileHeader {
            // A copy of the struct, as with the other header properties; changing it does not
            // change this object.
            get { return fileHeader; }
        }


        /// <summary>
        /// 32-bit optional headers.
        /// </summary>
        public IMAGE_OPTIONAL_HEADER32 OptionalHeader32 {
            get { return optionalHeader32; }
        }

        /// <summary>
        /// 64-bit optional headers.
        /// </summary>
        public IMAGE_OPTIONAL_HEADER64 OptionalHeader64 {
            get { return optionalHeader64; }
        }

        public IMAGE_SECTION_HEADER[] ImageSectionHeaders {
            get { return imageSectionHeaders; }
        }

        /// <summary>
        /// Convenience helper to get the timestamp as DateTime.
        /// </summary>
        public DateTime TimeStamp {
            // Builds the time from the 1970 base, then adds the machine's current UTC offset for
            // that date.
            get {
                // Timestamp is a standard unix timestamp, seconds from 1970.
                DateTime date = new DateTime(1970, 1, 1, 0, 0, 0);
                // For example, a TimeDateStamp of 86400 gives midnight on 2 January 1970.
                date = date.AddSeconds(fileHeader.TimeDateStamp);

                // Adjust for user's machine timezone.
                date += System.TimeZone.CurrentTimeZone.GetUtcOffset(date);

                // Continuing the example on a machine at UTC+2, the result is 02:00 on 2 January
                // 1970.
                return date;
            }
        }

        /// <summary>
        /// Explicit offsets give the 40-byte layout of one section table entry, the size FromMemory
        /// steps by.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        public struct IMAGE_SECTION_HEADER {
            /// <summary>
            /// Eight single-byte characters, since the struct keeps the default ANSI marshaling for
            /// char.
            /// </summary>
            [FieldOffset(0), MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public char[] Name;
            [FieldOffset(8)]
            public uint VirtualSize;
            [FieldOffset(12)]
            public uint VirtualAddress;
            [FieldOffset(16)]
            public uint SizeOfRawData;
            [FieldOffset(20)]
            public uint PointerToRawData;
            [FieldOffset(24)]
            public uint PointerToRelocations;
            [FieldOffset(28)]
            public uint PointerToLinenumbers;
            [FieldOffset(32)]
            public ushort NumberOfRelocations;
            [FieldOffset(34)]
            public ushort NumberOfLinenumbers;
            [FieldOffset(36)]
            public DataSectionFlags Characteristics;

            /// <summary>
            /// The name is built from all eight characters, so a shorter name such as ".text" keeps
            /// its trailing NUL characters.
            /// </summary>
            public string Section { get { return new String(Name); } }
        }
        /// <summary>
        /// Most members are single bits; the Align values instead share a 4-bit field in bits 20 to
        /// 23, where a field value n stands for 2 to the power n-1 bytes.
        /// </summary>
        [Flags]
        public enum DataSectionFlags : uint {
            TypeReg = 0x00000000,
            TypeDsect = 0x00000001,
            TypeNoLoad = 0x00000002,
            TypeGroup = 0x00000004,
            TypeNoPadded = 0x00000008,
            TypeCopy = 0x00000010,
            ContentCode = 0x00000020,
            ContentInitializedData = 0x00000040,
            ContentUninitializedData = 0x00000080,
            LinkOther = 0x00000100,
            LinkInfo = 0x00000200,
            TypeOver = 0x00000400,
            LinkRemove = 0x00000800,
            LinkComDat = 0x00001000,
            NoDeferSpecExceptions = 0x00004000,
            RelativeGP = 0x00008000,
            MemPurgeable = 0x00020000,
            Memory16Bit = 0x00020000,
            MemoryLocked = 0x00040000,
            MemoryPreload = 0x00080000,
            Align1Bytes = 0x00100000,
            Align2Bytes = 0x00200000,
            Align4Bytes = 0x00300000,
            Align8Bytes = 0x00400000,
            /// <summary>
            /// Field value 5 here, so 2 to the power 4 is 16 bytes.
            /// </summary>
            Align16Bytes = 0x00500000,
            Align32Bytes = 0x00600000,
            Align64Bytes = 0x00700000,
            Align128Bytes = 0x00800000,
            Align256Bytes = 0x00900000,
            Align512Bytes = 0x00A00000,
            Align1024Bytes = 0x00B00000,
            Align2048Bytes = 0x00C00000,
            Align4096Bytes = 0x00D00000,
            Align8192Bytes = 0x00E00000,
            LinkExtendedRelocationOverflow = 0x01000000,
            MemoryDiscardable = 0x02000000,
            MemoryNotCached = 0x04000000,
            MemoryNotPaged = 0x08000000,
            MemoryShared = 0x10000000,
            MemoryExecute = 0x20000000,
            MemoryRead = 0x40000000,
            MemoryWrite = 0x80000000
        }

        /// <summary>
        /// IMAGE_DATA_DIRECTORY structure (winnt.h).
        /// </summary>
        public struct IMAGE_DATA_DIRECTORY {
            /// <summary>
            /// Each entry is 8 bytes, and both optional header structs end with 16 of them, 128
            /// bytes in all.
            /// </summary>
            public uint VirtualAddress;
            public uint Size;
        }

        /// <summary>
        /// Thirty ushorts and one uint with default sequential layout make 64 bytes, putting
        /// e_lfanew at byte 60.
        /// </summary>
        public struct IMAGE_DOS_HEADER
        {
            public ushort e_magic;
            public ushort e_cblp;
            public ushort e_cp;
            public ushort e_crlc;
            public ushort e_cparhdr;
            public ushort e_minalloc;
            public ushort e_maxalloc;
            public ushort e_ss;
            public ushort e_sp;
            public ushort e_csum;
            public ushort e_ip;
            public ushort e_cs;
            public ushort e_lfarlc;
            public ushort e_ovno;
            public ushort e_res_0;
            public ushort e_res_1;
            public ushort e_res_2;
            public ushort e_res_3;
            public ushort e_oemid;
            public ushort e_oeminfo;
            public ushort e_res2_0;
            public ushort e_res2_1;
            public ushort e_res2_2;
            public ushort e_res2_3;
            public ushort e_res2_4;
            public ushort e_res2_5;
            public ushort e_res2_6;
            public ushort e_res2_7;
            public ushort e_res2_8;
            public ushort e_res2_9;
            /// <summary>
            /// The offset, from the module base, of the signature that precedes the file header;
            /// Load adds 4 to it.
            /// </summary>
            public uint e_lfanew;
        }

        /// <summary>
        /// IMAGE_FILE_HEADER structure (WINNT.H).
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct IMAGE_FILE_HEADER {
            /// <summary>
            /// Packed to 20 bytes, which is how far FromMemory moves after reading it.
            /// </summary>
            public UInt16 Machine;
            public UInt16 NumberOfSections;
            /// <summary>
            /// Seconds since the start of 1970, the input to the TimeStamp property.
            /// </summary>
            public UInt32 TimeDateStamp;
            public UInt32 PointerToSymbolTable;
            public UInt32 NumberOfSymbols;
            public UInt16 SizeOfOptionalHeader;
            public UInt16 Characteristics;
        }

        /// <summary>
        /// IMAGE_OPTIONAL_HEADER32 structure (WINNT.H), i.e.: identified by the magic word 0x010b.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct IMAGE_OPTIONAL_HEADER32 {
            /// <summary>
            /// With Pack = 1 the fixed fields take 96 bytes and the 16 directories 128, making 224
            /// bytes.
            /// </summary>
            public UInt16 Magic;
            public Byte MajorLinkerVersion;
            public Byte MinorLinkerVersion;
            public UInt32 SizeOfCode;
            public UInt32 SizeOfInitializedData;
            public UInt32 SizeOfUninitializedData;
            public UInt32 AddressOfEntryPoint;
            public UInt32 BaseOfCode;
            public UInt32 BaseOfData;
            public UInt32 ImageBase;
            public UInt32 SectionAlignment;
            public UInt32 FileAlignment;
            public UInt16 MajorOperatingSystemVersion;
            public UInt16 MinorOperatingSystemVersion;
            public UInt16 MajorImageVersion;
            public UInt16 MinorImageVersion;
            public UInt16 MajorSubsystemVersion;
            public UInt16 MinorSubsystemVersion;
            public UInt32 Win32VersionValue;
            public UInt32 SizeOfImage;
            public UInt32 SizeOfHeaders;
            public UInt32 CheckSum;
            public UInt16 Subsystem;
            public UInt16 DllCharacteristics;
            public UInt32 SizeOfStackReserve;
            public UInt32 SizeOfStackCommit;
            public UInt32 SizeOfHeapReserve;
            public UInt32 SizeOfHeapCommit;
            public UInt32 LoaderFlags;
            /// <summary>
            /// The struct declares 16 directories whatever this count holds, so entries past the
            /// count are read as they lie in memory.
            /// </summary>
            public UInt32 NumberOfRvaAndSizes;

            public IMAGE_DATA_DIRECTORY ExportTable;
            public IMAGE_DATA_DIRECTORY ImportTable;
            public IMAGE_DATA_DIRECTORY ResourceTable;
            public IMAGE_DATA_DIRECTORY ExceptionTable;
            public IMAGE_DATA_DIRECTORY CertificateTable;
            public IMAGE_DATA_DIRECTORY BaseRelocationTable;
            public IMAGE_DATA_DIRECTORY Debug;
            public IMAGE_DATA_DIRECTORY Architecture;
            public IMAGE_DATA_DIRECTORY GlobalPtr;
            public IMAGE_DATA_DIRECTORY TLSTable;
            public IMAGE_DATA_DIRECTORY LoadConfigTable;
            public IMAGE_DATA_DIRECTORY BoundImport;
            public IMAGE_DATA_DIRECTORY IAT;
            public IMAGE_DATA_DIRECTORY DelayImportDescriptor;
            public IMAGE_DATA_DIRECTORY CLRRuntimeHeader;
            public IMAGE_DATA_DIRECTORY Reserved;
        }

        /// <summary>
        /// IMAGE_OPTIONAL_HEADER64 structure (WINNT.H), i.e.: identified by the magic word 0x020B
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct IMAGE_OPTIONAL_HEADER64 {
            /// <summary>
            /// Same leading fields as the 32-bit form, 240 bytes in total.
            /// </summary>
            public UInt16 Magic;
            public Byte MajorLinkerVersion;
            public Byte MinorLinkerVersion;
            public UInt32 SizeOfCode;
            public UInt32 SizeOfInitializedData;
            public UInt32 SizeOfUninitializedData;
            public UInt32 AddressOfEntryPoint;
            public UInt32 BaseOfCode;
            /// <summary>
            /// Widened to 8 bytes and taking the place of BaseOfData, which shifts every later
            /// field compared with the 32-bit struct.
            /// </summary>
            public UInt64 ImageBase;
            public UInt32 SectionAlignment;
            public UInt32 FileAlignment;
            public UInt16 MajorOperatingSystemVersion;
            public UInt16 MinorOperatingSystemVersion;
            public UInt16 MajorImageVersion;
            public UInt16 MinorImageVersion;
            public UInt16 MajorSubsystemVersion;
            public UInt16 MinorSubsystemVersion;
            public UInt32 Win32VersionValue;
            public UInt32 SizeOfImage;
            public UInt32 SizeOfHeaders;
            public UInt32 CheckSum;
            public UInt16 Subsystem;
            public UInt16 DllCharacteristics;
            public UInt64 SizeOfStackReserve;
            public UInt64 SizeOfStackCommit;
            public UInt64 SizeOfHeapReserve;
            public UInt64 SizeOfHeapCommit;
            public UInt32 LoaderFlags;
            public UInt32 NumberOfRvaAndSizes;

            public IMAGE_DATA_DIRECTORY ExportTable;
            public IMAGE_DATA_DIRECTORY ImportTable;
            public IMAGE_DATA_DIRECTORY ResourceTable;
            public IMAGE_DATA_DIRECTORY ExceptionTable;
            public IMAGE_DATA_DIRECTORY CertificateTable;
            public IMAGE_DATA_DIRECTORY BaseRelocationTable;
            public IMAGE_DATA_DIRECTORY Debug;
            public IMAGE_DATA_DIRECTORY Architecture;
            public IMAGE_DATA_DIRECTORY GlobalPtr;
            public IMAGE_DATA_DIRECTORY TLSTable;
            public IMAGE_DATA_DIRECTORY LoadConfigTable;
            public IMAGE_DATA_DIRECTORY BoundImport;
            public IMAGE_DATA_DIRECTORY IAT;
            public IMAGE_DATA_DIRECTORY DelayImportDescriptor;
            public IMAGE_DATA_DIRECTORY CLRRuntimeHeader;
            public IMAGE_DATA_DIRECTORY Reserved;
        }
    }
}
