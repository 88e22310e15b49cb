/*
 * Lets a service wait until all in-progress work has finished. Work takes a LockHandle and
 * disposes it when done. InitiateShutdown stops new locks, and WaitOne blocks until the count
 * drains. Also holds XML-serializable string table types.
 */
using System;


using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.ExceptionServices;
using System.Runtime.Hosting;
using System.Runtime.Remoting;
using System.Runtime.Versioning;


using System.Security;
using System.Security.Cryptography;
using System.Security.Authentication;
using System.Security.Claims;
using System.Security.Principal;


using System.Configuration.Install;
using System.ServiceProcess;




using System.Dynamic;

using System.Xml.Serialization;

using System.Threading;
using System.Timers;

using Atlas.Utilities.Xml;

namespace Atlas.Utilities
{
   public sealed class ServiceStopLock
   {
      private ManualResetEvent _signal = new ManualResetEvent(false);
      /// <summary>
      /// Bit 31 means stop requested and bit 30 means the count overflowed; the low 30 bits count
      /// locks. The count starts at 1, a reference held until shutdown begins.
      /// </summary>
      private int _stopRequested_lockCount = 1;
      private const int StopRequestedMask = unchecked((int)0x80000000);
      private const int InvalidCountMask = 0x40000000;
      private const int UnsafeToProceedMask = unchecked((int)0xc0000000);
      private const int LockCountMask = 0x3fffffff;
      private int _signalSet = 0;

      public int ActiveLockCount
      {
         get { return this._stopRequested_lockCount & LockCountMask; }
      }

      /// <summary>
      /// Sets the stop bit atomically once; later calls return the current count without releasing.
      /// Example: two locks held gives 3; shutdown sets the bit and releases to 2.
      /// </summary>
      public int InitiateShutdown()
      {
         int previous, tmp;
         do
         {
            previous = this._stopRequested_lockCount;
            if ((previous & StopRequestedMask) != 0)
               return previous & LockCountMask;
         } while (previous != (tmp = Interlocked.CompareExchange(ref this._stopRequested_lockCount, previous | StopRequestedMask, previous)));

         // this will attempt to signal the signal
         return this.Release();
      }

      /// <summary>
      /// After shutdown begins, the handle reports IsShutdown and holds nothing.
      /// </summary>
      public LockHandle Lock()
      {
         bool result = this.AddRef();
         return new LockHandle(this, result);
      }

      /// <summary>
      /// The event is set once, the first time the count reaches 0.
      /// </summary>
      private int Release()
      {
         int counter = Interlocked.Decrement(ref this._stopRequested_lockCount);
         int userCounter = counter & LockCountMask;
         if (userCounter == 0)
         {
            // Signal only once, even if requested lock count hits 0 more than once
            if (0 == Interlocked.CompareExchange(ref this._signalSet, 1, 0))
            {
               this._signal.Set();
            }
         }
         return userCounter;
      }

      private bool AddRef()
      {
         int counter = Interlocked.Increment(ref this._stopRequested_lockCount);
         if ((counter & UnsafeToProceedMask) != 0)
         {
            this.Release();
            if ((counter & StopRequestedMask) != 0)
               return false;

            throw new Exception("Integer overflow in lock counter");
         }

         return true;
      }

      /// <summary>
      /// Starts shutdown itself and waits up to timeout milliseconds. On success the event is
      /// closed and later calls return true at once.
      /// </summary>
      public bool WaitOne(int timeout)
      {
         if (this._signal == null)
            return true;

         this.InitiateShutdown();
         bool sig = this._signal.WaitOne(timeout, false);
         if (!sig) return false;

         this._signal.Close();
         this._signal = null;
         return true;
      }

      /// <summary>
      /// Dispose releases at most once per copy; since this is a struct, dispose only one copy.
      /// </summary>
      public struct LockHandle : IDisposable
      {
         readonly private ServiceStopLock _owner;
         private bool _isLocked;

         internal LockHandle(ServiceStopLock owner, bool isLocked)
         {
            this._owner = owner;
            this._isLocked = isLocked;
         }

         public bool IsShutdown
         {
            get { return !this._isLocked; }
         }

         public void Dispose()
         {
            if (this._isLocked)
            {
               this._isLocked = false;
               this._owner.Release();
            }
         }
      }
   }

}

namespace Atlas.Utilities.Xml
{
   public class StringTableEntryString
   {
      [XmlAttribute("lang")]
      public string Language;

      [XmlAttribute("text")]
      public string Text;
   }

   public class StringTableEntry
   {
      [XmlAttribute("key")]
      public string Key;

      [XmlElement("string")]
      public StringTableEntryString[] Strings;
   }

   public class StringTable
   {
      [XmlAttribute("name")]
      public string TableName;

      [XmlElement("tableEntry")]
      public StringTableEntry[] Entries;
   }

   /// <summary>
   /// XmlSerializer layout: stringTables root, stringTable elements, tableEntry elements keyed by
   /// attribute, string elements with lang and text.
   /// </summary>
   [XmlRoot("stringTables")]
   public class StringTables
   {
      [XmlElement("stringTable")]
      public StringTable[] Tables;
   }

}
