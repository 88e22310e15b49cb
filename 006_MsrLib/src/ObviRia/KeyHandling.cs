/*
 * Manages payment session keys. Host-supplied MAC, PIN and field keys are loaded into the device
 * through abstract hooks and checked with a MAC over a block built by the host support's MAC
 * calculator. On a failed check the previous MAC key is put back. Verified keys are saved in lane
 * config as four comma-separated values and reloaded after device initialization. Transaction
 * responses can carry new keys, which are loaded, verified, merged into the current key data and
 * MACed locally before saving. SimObjectBase runs a self-restarting asynchronous read loop over an
 * RbaCommManager, and TeliumSerialStream adapts a serial port to TeliumStreamBase.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using MsrLib;
using MsrLib.Logging;

namespace ObviRia {
	/// <summary>
	/// Subclasses supply the device and the four hooks. Callers treat a null from VerifyMac as
	/// success and any other string as the failure description. KeysNeeded starts true and is
	/// cleared only after a key load passes its MAC check.
	/// </summary>
	internal abstract class SessionKeyManager {
		/// <summary>
		/// Set when the load at initialization failed, so TryLoadSavedKeys makes one more attempt;
		/// it is cleared when used or by ClearKeys.
		/// </summary>
		private bool _tryToLoadPersistedSessionKeys;
		/// <summary>
		/// Holds the keys last verified and loaded, or null before the first success. It is used to
		/// roll back working keys after a failed MAC and is updated when a response brings new
		/// keys.
		/// </summary>
		private HostResponseData _curKeyData;
		private bool _keysNeeded = true;

		protected abstract IMsrDeviceDriver Device { get; }

		protected abstract void LoadWorkingKey(SessionKeyType keyType, string keyData);

		protected abstract string VerifyMac(byte[] data, string mac);

		protected abstract string CalculateMac(byte[] data);

		protected abstract void TerminatePayment(MsrOperationEventFields eventData);

		public bool KeysNeeded {
			get { return _keysNeeded; }
			set { _keysNeeded = value; }
		}

		/// <summary>
		/// Expects exactly four comma-separated fields in the order PersistSessionKeys writes them:
		/// MAC, MAC key, PIN key, field key. For example, "m,a,b,c" is loaded, but "m,a,b" has
		/// three fields and is rejected. The keys go through LoadKeysInternal with isKeyExchange
		/// false, so they are neither saved again nor reported to host support. Any exception is
		/// logged and returned as false.
		/// </summary>
		private bool LoadPersistedSessionKeys() {
			var device = Device;
			var logger = device.LogTarget;

			string val = device.LocalStorageHelper.GetLaneConfigSetting("sessionKeys");
			if ( val == null ) {
				logger.LogMessage(MsrLogLevel.Information, "No P.session keys");
				return false;
			}

			string[] keydata = val.Split(new char[] { ',' });
			if ( keydata.Length != 4 ) {
				logger.LogMessage(MsrLogLevel.Information, "P.session key data is invalid");
				return false;
			}
			logger.LogMessage(MsrLogLevel.Debug1, "Got P.session key data, verifying MAC...");
			KeyData kd = new KeyData();
			kd.Mac = keydata[0];
			kd.MacKey = keydata[1];
			kd.PinKey = keydata[2];
			kd.FieldKey = keydata[3];
			try {
				var keyLoadSuccessful = LoadKeysInternal(kd, false, null);
				if ( keyLoadSuccessful ) {
					logger.LogMessage(MsrLogLevel.Information, "P.session keys loaded and verified.");
					return true;
				}
				logger.LogMessage(MsrLogLevel.Information, "P.session keys have invalid MAC");
				return false;
			}
			catch ( Exception ex ) {
				logger.LogMessage(MsrLogLevel.Information, "P.session keys could not be loaded due to an exception: {0}", ex);
				return false;
			}
		}

		/// <summary>
		/// Call once the device is ready. If keys are needed and the saved ones fail to load, one
		/// retry is left for TryLoadSavedKeys.
		/// </summary>
		public void DeviceInitialized()
		{
			if (_keysNeeded && !LoadPersistedSessionKeys())
			{
				// Try the persisted session keys again later
				_tryToLoadPersistedSessionKeys = true;
			}
		}

		/// <summary>
		/// Forces a fresh key exchange by marking keys needed and dropping any pending retry, so
		/// TryLoadSavedKeys returns false until keys are loaded again.
		/// </summary>
		public void ClearKeys() {
			this._keysNeeded = true;
			this._tryToLoadPersistedSessionKeys = false;
		}

		/// <summary>
		/// Returns true when no keys are needed. Otherwise the saved keys are tried at most once,
		/// because the flag is cleared before the attempt whether or not it succeeds.
		/// </summary>
		public bool TryLoadSavedKeys() {
			if ( !_keysNeeded ) {
				return true;
			}
			if ( _tryToLoadPersistedSessionKeys ) {
				_tryToLoadPersistedSessionKeys = false;
				if ( LoadPersistedSessionKeys() ) {
					return true;
				}
			}
			return false;
		}

		private bool ForceMacKeyDesync() {
			return false;
		}

		private bool ForcePinKeyDesync() {
			return false;
		}

		private bool TestMacFailure() {
			return false;
		}

		/// <summary>
		/// Keeps the key's length but makes every character 'F', so the device holds a key that no
		/// longer matches the host's.
		/// </summary>
		private static string CorruptKey(string s) {
			return new string('F', s.Length);
		}

		private byte[] GetKeyLoadResponseMacBlock(PaymentState state) {
			return Device.HostSupport.MacCalculator.GetKeyLoadResponseMacBlock(state);
		}

		/// <summary>
		/// Prefers the terminal id from host support and falls back to the device's own when host
		/// support is absent or returns null.
		/// </summary>
		private string GetMacTerminalId() {
			string terminalId = null;

			var hostSupport = Device.HostSupport;
			if (hostSupport != null)
			{
				terminalId = hostSupport.GetMacTerminalId();
			}

			if (terminalId != null)
			{
				return terminalId;
			}

			return Device.GetMacTerminalId();
		}

		/// <summary>
		/// Reuses the payment state of a payment operation; a null or other operation gets a new
		/// empty state.
		/// </summary>
		private static PaymentState GetOrCreatePaymentState(MsrDeviceOperationBase op) {
			PaymentState ps = null;
			if ( op is IMsrPaymentOperation ) {
				ps = ((IMsrPaymentOperation)op).PaymentState;
			}

			return ps ?? new PaymentState();
		}

		/// <summary>
		/// The new MAC key is loaded first because the response MAC can only be checked with it.
		/// PIN and field keys follow only after the MAC verifies, so a rejected response never
		/// replaces them. The temporary payment state carries the candidate keys and terminal id
		/// that the calculator needs to rebuild the signed block. On failure the old MAC key is
		/// restored from _curKeyData and a KeyExchangeFailed event goes to the current operation.
		/// On a successful exchange, host support is told and the keys are saved.
		/// </summary>
		protected virtual bool LoadKeysInternal(HostResponseData keyData, bool isKeyExchange, MsrDeviceOperationBase currentOperation) {
			var logger = Device.LogTarget;
			var tempPs = new PaymentState();
			tempPs.HostControlData = keyData.HostControlData;
			tempPs.TerminalId = GetMacTerminalId();
			tempPs.MacKey = keyData.MacKey;
			tempPs.PinKey = keyData.PinKey;
			tempPs.FieldKey = keyData.FieldKey;

			var forceMacKeyDesync = ForceMacKeyDesync();
			var forcePinKeyDesync = ForcePinKeyDesync();

			if ( forceMacKeyDesync ) {
				logger.LogMessage(MsrLogLevel.Warning, "LoadKeysInternal(): Corrupting MAC key");
				keyData.MacKey = CorruptKey(keyData.MacKey);
			}
			if ( forcePinKeyDesync ) {
				logger.LogMessage(MsrLogLevel.Warning, "LoadKeysInternal(): Corrupting PIN key");
				keyData.PinKey = CorruptKey(keyData.PinKey);
			}

			// 4) Update MAC key
			LoadWorkingKey(SessionKeyType.MacKey, keyData.MacKey);

			// 6) Verify response MAC
			var mac = GetKeyLoadResponseMacBlock(tempPs);
			string verifyResult = VerifyMac(mac, keyData.Mac);
			// When the MAC key was deliberately corrupted, this failure path is bypassed, so the
			// corrupted key stays loaded along with the others.
			if ( verifyResult != null && !forceMacKeyDesync ) {
				// If key load fails, do not update keys!
				logger.LogMessage(MsrLogLevel.Error, "LoadKeys(): MAC Verification failed! " + verifyResult);
				_keysNeeded = true;
				if ( _curKeyData != null ) {
					try {
						LoadWorkingKey(SessionKeyType.MacKey, _curKeyData.MacKey);
					}
					catch {
						logger.LogMessage(MsrLogLevel.Warning, "Unable to restore old MAC key");
					}
				}
				if ( currentOperation != null ) {
					MsrOperationEventFields evtData = new MsrOperationEventFields();
					evtData.EventType = MsrEventType.KeyExchangeFailed;
					evtData.ErrorMessage = "MAC result " + verifyResult;
					evtData.NotificationType = MsrEventNotificationType.Informational;
					currentOperation.PostAsyncEvent(evtData);
				}
				return false;
			}

			// Update other keys
			LoadWorkingKey(SessionKeyType.PinKey, keyData.PinKey);
			LoadWorkingKey(SessionKeyType.FieldKey, keyData.FieldKey);

			_keysNeeded = false;
			this._curKeyData = keyData;

			if ( isKeyExchange ) {
				if ( Device.HostSupport != null ) {
					Device.HostSupport.AfterKeyLoad(tempPs, keyData, true);
				}

				PersistSessionKeys(keyData);
			}

			return true;
		}

		/// <summary>
		/// Entry point for a host key exchange; on success the keys are also saved and passed to
		/// host support.
		/// </summary>
		public bool LoadKeys(HostResponseData keyData, MsrDeviceOperationBase currentOperation) {
			return LoadKeysInternal(keyData, true, currentOperation);
		}

		/// <summary>
		/// Builds the one-way OperationFailed event that TerminatePayment receives.
		/// </summary>
		private MsrOperationEventFields CreateCancelResult(MsrOperationResult reason, string errorMessage) {
			return new MsrOperationEventFields {
				EventType = MsrEventType.OperationFailed,
				NotificationType = MsrEventNotificationType.OneWay,
				Result = reason,
				ErrorMessage = errorMessage
			};
		}

		/// <summary>
		/// A response without a MAC is accepted unchecked. Otherwise response values are copied
		/// into the payment state because the MAC block is built from it. If host support reports
		/// changed keys, each non-null new key is loaded before verifying. On a mismatch, replaced
		/// keys are restored and the payment is terminated. On a match with new keys, the merged
		/// set is MACed locally and saved. Any exception terminates the payment with DriverError.
		/// </summary>
		public bool VerifyTransactionResponseMac(HostResponseData result, PaymentState _paymentState) {
			if ( result.Mac == null ) {
				return true;
			}

			IMsrLogger logger = Device.LogTarget;
			HostSupportInternal hostSupport = Device.HostSupport;
			MacCalculator macCalculator = hostSupport.MacCalculator;

			_paymentState.MacValue = result.Mac;
			_paymentState.MacKey = result.MacKey;
			_paymentState.PinKey = result.PinKey;
			_paymentState.FieldKey = result.FieldKey;
			_paymentState.HostControlData = result.HostControlData;
			_paymentState.ApprovalCode = result.ApprovalCode;
			_paymentState.ApprovedAmount = result.ApprovedAmount;

			try {
				bool keysChanged = false;
				if ( hostSupport.AreKeysChanged(_paymentState, result) ) {
					keysChanged = _paymentState.KeysChanged = true;
					if ( result.MacKey != null ) {
						LoadWorkingKey(SessionKeyType.MacKey, result.MacKey);
					}
					if ( result.PinKey != null ) {
						LoadWorkingKey(SessionKeyType.PinKey, result.PinKey);
					}
					if ( result.FieldKey != null ) {
						LoadWorkingKey(SessionKeyType.FieldKey, result.FieldKey);
					}
				}
				else {
					_paymentState.NewKeysPending = false;
				}
				byte[] block = macCalculator.GetTransactionResponseMacBlock(_paymentState);

				var verifyResult = VerifyMac(block, result.Mac);
				// When TestMacFailure reports true, a mismatch is simulated whatever the real
				// result.
				if ( TestMacFailure() ) {
					logger.LogMessage(MsrLogLevel.Warning, "testMacFailure is set, forcing MAC failure");
					verifyResult = "(forced failure)";
				}
				if ( verifyResult != null ) {
					logger.LogMessage(MsrLogLevel.Error, "Host response MAC mismatch! " + verifyResult);
					// Only the keys this response replaced are rolled back. A failed restore
					// leaves a key in unknown state, so keys are marked as needed.
					if ( _curKeyData != null ) {
						try {
							if ( result.MacKey != null ) {
								LoadWorkingKey(SessionKeyType.MacKey, _curKeyData.MacKey);
							}
						}
						catch {
							logger.LogMessage(MsrLogLevel.Warning, "Unable to restore old MAC key");
							this._keysNeeded = true;
						}
						try {
							if ( result.PinKey != null ) {
								LoadWorkingKey(SessionKeyType.PinKey, _curKeyData.PinKey);
							}
						}
						catch {
							logger.LogMessage(MsrLogLevel.Warning, "Unable to restore old PIN key");
							this._keysNeeded = true;
						}
						try {
							if ( result.FieldKey != null ) {
								LoadWorkingKey(SessionKeyType.FieldKey, _curKeyData.FieldKey);
							}
						}
						catch {
							logger.LogMessage(MsrLogLevel.Warning, "Unable to restore old field key");
							this._keysNeeded = true;
						}
					}
					// Host support decides whether this mismatch requires a new key exchange.
					var action = Device.HostSupport.AfterBadAuthResponse(_paymentState, result);
					if ( action == HostSupportAction.RequestKeys ) {
						_keysNeeded = true;
					}
					TerminatePayment(CreateCancelResult(MsrOperationResult.MacMismatch, "Host response MAC mismatch"));

					return false;
				}

				logger.LogMessage(MsrLogLevel.Verbose, "Host response MAC verified");

				// Let HostSupport know that we got good keys
				if ( keysChanged ) {
					if ( result.MacKey != null ) {
						_curKeyData.MacKey = result.MacKey;
					}
					if ( result.PinKey != null ) {
						_curKeyData.PinKey = result.PinKey;
					}
					if ( result.FieldKey != null ) {
						_curKeyData.FieldKey = result.FieldKey;
					}

					// The payment state receives the full merged set, including keys this response
					// left unchanged, because the key-load MAC block covers all three.
					_paymentState.PinKey = _curKeyData.PinKey;
					_paymentState.MacKey = _curKeyData.MacKey;
					_paymentState.FieldKey = _curKeyData.FieldKey;

					byte[] keyLoadMac = macCalculator.GetKeyLoadResponseMacBlock(_paymentState);
					var cmac = CalculateMac(keyLoadMac);
					// The locally computed MAC replaces the host's so the saved record verifies
					// against the merged keys on the next reload.
					_curKeyData.Mac = cmac;

					if ( hostSupport != null ) {
						hostSupport.AfterKeyLoad(_paymentState, result, false);
					}

					PersistSessionKeys(_curKeyData);
				}

				_paymentState.KeysChanged = false;
				_paymentState.NewKeysPending = false;
			}
			catch ( Exception ex ) {
				// Failures in key loading, block building or saving all end here, and host support
				// may still ask for a new key exchange.
				var action = hostSupport.AfterBadAuthResponse(_paymentState, result);
				if ( action == HostSupportAction.RequestKeys ) {
					_keysNeeded = true;
				}
				logger.LogMessage(MsrLogLevel.Error, "Error doing MAC stuff: {0}", ex);
				TerminatePayment(CreateCancelResult(MsrOperationResult.DriverError, ex.Message));

				return false;
			}

			return true;
		}

		/// <summary>
		/// Writes one comma-joined setting in the order LoadPersistedSessionKeys splits it, then
		/// commits the storage.
		/// </summary>
		private void PersistSessionKeys(HostResponseData keyData) {
			LocalStorageHelper storage = Device.LocalStorageHelper;

			storage.StoreLaneConfigSetting("sessionKeys", string.Format("{0},{1},{2},{3}", keyData.Mac, keyData.MacKey, keyData.PinKey, keyData.FieldKey));
			storage.Commit();
		}
	}

	/// <summary>
	/// Wraps an RbaCommManager with an asynchronous read loop that hands each message to
	/// MessageReceivedCallback. Failures are recorded in LastError and LastMessage rather than
	/// thrown from the loop.
	/// </summary>
	internal class SimObjectBase : IDisposable {
		private int _lastError;
		private string _lastMessage;
		private RbaCommManager _comm;
		private bool _isDisconnected;
		private bool _isDisposed;
		private MessageReceivedCallback _mrc;

		#region Constructor and destructor

		/// <summary>
		/// Builds an object already marked disconnected and disposed that only carries an error.
		/// With no comm manager, StartRead throws and SendMessage returns false.
		/// </summary>
		public SimObjectBase(int error, string message) {
			this._isDisconnected = true;
			this._isDisposed = true;
			this._lastError = error;
			this._lastMessage = message;
		}

		public SimObjectBase(LogShim logger, TeliumStreamBase igstream) : this(new RbaCommManager(logger, igstream)) {
		}

		public LogShim Logger {
			get { return this._comm.Logger; }
			set { this._comm.Logger = value; }
		}

		public SimObjectBase(RbaCommManager rbacomm) {
			this._comm = rbacomm;
		}

		public bool P2PEFailsafe {
			get { return this._comm.P2PEFailsafe; }
			set { this._comm.P2PEFailsafe = value; }
		}

		public string DevicePath {
			get {
				if ( this._comm == null ) return null;
				return this._comm.UnderlyingStream.DevicePath;
			}
		}

		#endregion

		#region error handling

		public void SetLastError(int errcode, string message) {
			this._lastError = errcode;
			this._lastMessage = message;
		}

		public MessageReceivedCallback MessageReceivedCallback {
			get { return this._mrc; }
			set { this._mrc = value; }
		}

		public int LastError {
			get { return this._lastError; }
		}

		public string LastMessage {
			get { return this._lastMessage; }
		}

		public bool IsDisconnected {
			get { return this._isDisconnected; }
		}

		public bool IsDisposed {
			get { return this._isDisposed; }
		}

		private void OnMessageReceived(byte[] message) {
			var mrc = this._mrc;
			if ( mrc != null ) mrc(message);
		}
		#endregion

		#region Cleanup
		/// <summary>
		/// Releases the comm manager and nulls it, so later SendMessage calls report a
		/// disconnection instead of using a disposed manager.
		/// </summary>
		protected virtual void CleanUp() {
			this._lastError = 6;
			this._lastMessage = "Object disposed";
			this._isDisposed = true;
			if ( this._comm != null ) {
				this._comm.Dispose();
				this._comm = null;
			}
		}

		/// <summary>
		/// Skipped when already disposed, which includes objects made by the error constructor.
		/// </summary>
		public void Dispose() {
			if ( this._isDisposed )
				return;
			CleanUp();
		}

		#endregion

		#region read loop

		/// <summary>
		/// Each completed read starts the next one, so one call keeps reading until disconnection,
		/// disposal or an error.
		/// </summary>
		public void StartRead() {
			if ( IsDisposed ) throw new ObjectDisposedException("SimObject");
			this._comm.BeginReadMessage(ReadMessageCompleted, this._comm);
		}

		/// <summary>
		/// A Win32 exception gives its native code directly. For an HRESULT whose facility field is
		/// 7 (FACILITY_WIN32), only the low 16 bits are returned, so 0x80070005 becomes 5; other
		/// HRESULTs are returned unchanged.
		/// </summary>
		protected static int GetErrorCodeForException(Exception ex) {
			Win32Exception w32ex = ex as Win32Exception;
			if ( w32ex != null )
				return w32ex.NativeErrorCode;
			int hr = Marshal.GetHRForException(ex);
			return ((hr >> 16) & 0x3fff) == 7 ? hr & 0xffff : hr;
		}

		private void ReadMessageCompleted(IAsyncResult iar) {
			// I do not like what I have to do here.  I hide the base stream in the obscurity
			// of Streams and readers and writers and numerous object stacking because I don't
			// know how many messages we need to read at a time to work reliably.  So I read
			// from the top of the stack in the hopes that we have read a complete message.
			// Then I need to extract the base stream again to start over again...
			RbaCommManager rse = (RbaCommManager) iar.AsyncState;
			try {
				try {
					byte[] transaction = rse.EndReadMessage(iar);
					// A null or empty message is taken as end of stream, and the loop stops with
					// the object marked disconnected.
					if ( transaction == null || transaction.Length == 0 ) {
						this._isDisconnected = true;
						this._lastError = 38;
						this._lastMessage = "EOF or read error?";
						return;
					}
					OnMessageReceived(transaction);
					// The callback may have disconnected or disposed the object, so the next read
					// starts only if it is still live.
					if ( IsDisconnected || IsDisposed ) return;
					StartRead();
				}
				catch ( OperationCanceledException ) {
					// A cancelled read is restarted rather than treated as a disconnection.
					if ( !IsDisconnected && !IsDisposed )
						StartRead(); // start over again.
				}
			}
			catch ( Exception ex ) {
				// Any other failure, including one thrown by the restarted StartRead, ends the
				// loop and records the error.
				int hr = GetErrorCodeForException(ex);
				this._isDisconnected = true;
				this._lastError = hr;
				this._lastMessage = ex.Message;
			}
		}
		#endregion read loop

		/// <summary>
		/// Returns false instead of throwing. A missing ACK keeps the connection, but an exception
		/// tears it down.
		/// </summary>
		public bool SendMessage(byte[] buffer, int offset, int count, SendMessageOptions opts) {
			if ( _comm == null ) {
				this._lastMessage = "Device disconnected";
				this._lastError = 1617;
				return false;
			}
			try {
				bool ret = this._comm.WriteMessage(buffer, offset, count, opts);
				if ( !ret ) {
					// write message did not receive ACK from Ingenico device
					this._lastError = 31;
					this._lastMessage = "Device did not ACK request";
				}
				return ret;
			}
			catch ( Exception ex ) {
				// CleanUp writes its own disposed error, so the exception's code and message are
				// stored after it.
				CleanUp();
				this._lastError = GetErrorCodeForException(ex);
				this._lastMessage = ex.Message;
				return false;
			}
		}
	}

	/// <summary>
	/// Adapts a SerialPort to TeliumStreamBase. The removal hooks do nothing here, and a null port
	/// marks the stream disposed for CheckDisposed.
	/// </summary>
	internal class TeliumSerialStream : TeliumStreamBase {
		System.IO.Ports.SerialPort port;

		protected override void HookRemovedEvent() { }
		protected override void UnhookRemovedEvent() { }

		public TeliumSerialStream(System.IO.Ports.SerialPort port) {
			this.port = port;
		}

		public override string DevicePath {
			get {
				this.CheckDisposed();
				return this.port.PortName;
			}
		}

		public System.IO.Ports.SerialPort UnderlyingDevice {
			get {
				return this.port;
			}
		}

		public override int PreferredReceiveBufferLength {
			get {
				// LAN may need to be able to handle max 29-byte transfers because
				// the we closed the port at the last receive and RFID PinPad is
				// trying to send another 28 byte message.
				return 32;
			}
		}

		protected override void Dispose(bool disposing) {
			base.Dispose(disposing);
			if ( disposing && this.port != null ) {
				try {
					this.port.Dispose();
				}
				catch {
					// ignore errors
				}
				this.port = null;
			}
		}

		private void CheckDisposed() {
			if ( this.port == null ) throw new ObjectDisposedException("TeliumSerialStream");
		}

		/// <summary>
		/// Discards unread input instead of writing pending output, and does not check for disposal
		/// first.
		/// </summary>
		public override void Flush() {
			this.port.DiscardInBuffer();
		}

		public override int Read(byte[] buffer, int offset, int count) {
			this.CheckDisposed();
			return this.port.Read(buffer, offset, count);
		}

		public override void Write(byte[] buffer, int offset, int count) {
			this.CheckDisposed();
			this.port.Write(buffer, offset, count);
		}
	}

	internal static class SendMessageOptionsUtil {
		/// <summary>
		/// Tracing stays on unless the NoTrace bit is set in the options.
		/// </summary>
		public static bool ShouldTrace(SendMessageOptions opts) {
			return ( opts & SendMessageOptions.NoTrace ) == 0;
		}
	}
}
