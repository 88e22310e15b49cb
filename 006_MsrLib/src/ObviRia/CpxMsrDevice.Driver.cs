using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Security.Cryptography;

using MsrLib;
using OperaServiceLibrary.SyroLix;
using ChipTags = MsrLib.ChipTags;
using Logging = MsrLib.Logging;

namespace ObviRia
{
	/// <summary>
	/// C-PX compatible card reader driver
	/// </summary>
	/// <remarks>
	/// <para>A thread is created to listen for input message from the device. General input and output handling are covered
	/// by the base class, MsrBase. This class adds C-PX message recognition and handling. Expected inngress messages are
	/// completely described within the class.</para>
	///
	/// <para>A similar "resultsWaiter" mechanism is used to dispatch the device's replies for synchronous-type message
	/// exchanges. Two predicates are defined to turn the input stream into the device replies expected at each situation.
	/// Those replies are defined as "xxx5" where xx is the operation returning a reply '5', e.g. 50 and 51. Only 50 and 51
	/// replies are used heavily within the driver, the others are reply to special configuration messages. The table below
	/// lists the messages which show up in the device replies.</para>
	///
	/// <para>
	/// Message   Result / Action
	/// -------   ---------------------------------------------------------------------
	/// 40.1      Show Message #1 with A/B Toggle.  The message may be up to 16 characters
	/// 40.2      Show Message #1 followed by Message #2 with A/B Toggle.  Each message may be up to 16 characters. Messages will be separated by a space.
	/// 40.3      Show Message #1 with A/B Toggle then Message #3 after specified timeout.   The message may be up to 16 characters
	/// 40.4      Show Message #1 followed by Message #2 with A/B Toggle then Message #3 after specified timeout.  Each message may be up to 16 characters. Messages will be separated by a space.
	/// 41.1      Display blank lines
	/// 42.1      Add single message line
	/// 42.2      Concatenate multiple message lines
	/// 43.1      Display with no timeout or Enter required
	/// 43.2      Display with confirmation timeout and no Enter required
	/// 43.3      Display with Enter required and no timeout
	/// 43.4      Display with  Enter and Timeout delay values
	/// 43.5      Display with Timeout delay and no Enter
	/// 44        Activate PIN pad and PED for Data Entry Masking
	/// 45        Activate PIN pad and PED for Data Entry for Echo and Masking
	/// 46        Return the Device State data
	/// 4D        Update the Device's Login Name
	/// 4E        Update the Device's Password
	/// 5         Go to main branch
	/// 521       Returen the Display Message Results
	/// 522       Return the Card Manager Transition Code results
	/// 523       Return the PIN Entry Results
	/// -------   ---------------------------------------------------------------------
	/// </para>
	/// <example>Examples:
	/// <code>                                      
	/// 5 { {"40." "Insert/Swipe card","" } } ACC { } { "41." } { "43." "x" } "1"
	/// </code>
	/// </example>
	/// </remarks>
	internal partial class CpxMsrDevice : MsrDeviceDriverBase, IMsrDeviceDriver, IDisposable, IArgvBuilderVariableProvider
	{
		void CpxIdleThread()
		{
			// An empty idle script ends the thread for good, and later idle enables get no
			// response.
			CpxScriptCommand[] idleScript = _configuration.Idle.IdleScript;
			if (idleScript.Length == 0)
				return; //	Don't bother with the idle script 'cause there aint' one.

			// WaitAny returns the lowest signaled index, so shutdown (index 0) takes priority
			// whenever both handles are set.
			WaitHandle[] idleEnabledEvents = new WaitHandle[] { _shutdownSignal, _idleEnabled };
			WaitHandle[] deviceLockEvents = new WaitHandle[] { _shutdownSignal, _deviceLock };
			WaitHandle[] resumeEvents = new WaitHandle[] { _shutdownSignal, _idleDisabled };
			
			int ridx;
			// Wraps to zero after the last entry, so with three commands the order runs 0, 1, 2,
			// 0, 1, ...
			int idx = 0;	//	"round-robin" index of the idle scripts

			while (true)
			{
				// wait for enable or noise
				if (WaitHandle.WaitAny(idleEnabledEvents) != 1)
					return;

				// idle is enabled, signal or idle-timeout...
				// wait for the device lock
				if ((ridx = WaitHandle.WaitAny(deviceLockEvents)) == 0)
					return;

				//	if the owner was something else before, then we need to
				//	purge any existing activiy
				if (_lastOwner != DeviceOwner.IdleThread)
				{
					// Before reclaiming the device from another owner, any key request still
					// pending is raised first.
					if (_keysNeeded)
						RaiseKeysRequired();

					// The owner is set before cleanup starts, so a failed cancel is not retried on
					// the next loop. Each cleanup step is wrapped separately, so one failure does
					// not skip the rest.
					_lastOwner = DeviceOwner.IdleThread;
					try
					{
						if (!CancelCurrentCommand())
						{
							log.LogMessage(MsrLib.Logging.MsrLogLevel.Error, "Idle: error sending cancel command");
						}
					}
					catch (Exception ex)
					{
						log.LogMessage(Logging.MsrLogLevel.Error, "Idle: failed to cancel pending: {0}", ex);
					}

					try
					{
						if (!CloseEmvSession())
						{
							log.LogMessage(Logging.MsrLogLevel.Error, "Idle: error terminating EMV session");
						}
					}
					catch (Exception ex)
					{
						log.LogMessage(Logging.MsrLogLevel.Error, "Idle: failed to terminate EMV session: {0}", ex);
					}

					try
					{
						if (!CancelSmartCardCommand())
						{
							log.LogMessage(MsrLib.Logging.MsrLogLevel.Error, "Idle: error sending SC cancel command");
						}
					}
					catch (Exception ex)
					{
						log.LogMessage(Logging.MsrLogLevel.Error, "Idle: failed to cancel SC: {0}", ex);
					}
				}

				// choose the script, and advance the index
				int command_index = idx++;
				// The index is stored already advanced, so the next loop picks the following
				// command.
				if (idx == idleScript.Length)
					idx = 0;
				CpxScriptCommand cmd = idleScript[command_index];

				// run the script
				try
				{
					if (!ExecuteScriptCommand(cmd))
						log.LogMessage(Logging.MsrLogLevel.Error, "Idle: error sending command at index {0} ('{1}')", command_index, cmd.Command);
				}
				catch (Exception ex)
				{
					log.LogMessage(Logging.MsrLogLevel.Error, "Idle: cmd at index {0} ('{1}') failed: {2}", command_index, cmd.Command, ex);
				}

				// The mutex must be released before the wait below, or the payment path would
				// block for the whole display duration.
				_deviceLock.ReleaseMutex();

				// wait for the timeout or noise on the idleDisableEvent
				if ((ridx = WaitHandle.WaitAny(resumeEvents, cmd.Duration, false)) == 0)
					return;	// noise means shutdown!
			}
		}

		#region State Management Methods

		/// <summary>
		/// Which script runs depends on _readAttempts: 0 runs TryScript, 1 up to RetryLimit-1 runs
		/// RetryScript, and RetryLimit or more runs FailScript. With a RetryLimit of 3, attempts 1
		/// and 2 retry and attempt 3 fails.
		/// </summary>
		void RunReadScript()
		{
			CpxMsrDevice.ReadConfiguration readOptions = _configuration.Read;
		
			if (_readAttempts == 0)
				RunBackgroundScript("TryScript", readOptions.TryScript);
			else if (_readAttempts < readOptions.RetryLimit)
				RunBackgroundScript("RetryScript", readOptions.RetryScript);
			else
				RunBackgroundScript("FailScript", readOptions.FailScript);
		}

		/// <summary>
		/// Holds the device lock for the whole setup, so the idle thread cannot send screens in
		/// between. The lock is always released, even when the cancel throws.
		/// </summary>
		public override PaymentState BeginPayment(PaymentOptions trans)
		{
            GrabDevice(DeviceOwner.MainObject);
            try
            {
                if (!CancelCurrentCommand())
                    throw new MsrFailureException("Cancel command failed!");

                // An EMV session left open by an earlier chip transaction is closed before the
                // transaction state is reset.
                if (_emvSessionOpen)
                    CloseEmvSession();

                ResetTransState();

                _paymentState = new PaymentState();
                _paymentState.MerchantId = MerchantId;
                _paymentState.TerminalId = TerminalId;
                _paymentState.OriginalPaymentAmount = trans.TenderAmount;
                // When the caller gives no total due, the tender amount counts as the full amount
                // due. PaymentComplete compares against this value to choose approval or partial.
                _origAmountDue = trans.TotalDue ?? trans.TenderAmount;
                _origPaymentAmount = trans.TenderAmount;
                _finalPaymentAmount = _origPaymentAmount;

                _paymentMode = trans.PaymentMode;
                if (_paymentMode == PaymentMode.None)
                    _paymentMode = PaymentMode.Purchase;

                _paymentState.PaymentMode = _paymentMode;

                _language = _configuration.B2ConfigObject.Terminal.MerchantLanguage;

                // The read script is started last, so the payment state it reports is already
                // fully filled in.
                _inReadState = true;

                RunReadScript();

                return _paymentState;
            }
            finally
            {
				ReleaseDevice();
			}
		}

		void SetPaymentLanguage(ZalroNo.TxnObject.Language lang)
		{
			_language = lang;
			_paymentState.Language = GetLanguageCode(lang);
		}

		public override void CancelPayment()
		{
			TerminatePayment(null);
		}

		void TerminatePayment(MsrInputEventFields eventFields)
		{
			TerminatePayment(eventFields, null);
		}

		//-------------------------------------------------------------
		void TerminatePayment(MsrInputEventFields eventFields, CpxScriptCommand[] commandList)
		{
			_inReadState = false;
			
			// A failure that arrives while a host reply is pending is saved. DoProcessAuthResponse
			// raises it once the reply comes back, instead of continuing the payment.
			bool deferFailure = _authorizing;
			if (deferFailure)
			{
				_failureDuringAuthorization = eventFields;
			}
			_cancelPayment.Set();
			
			if (eventFields != null && !deferFailure)
			{
				RaisePaymentInput(eventFields);
			}

			// attempt to disable the magnetic reader
			List<CpxScriptCommand> script = new List<CpxScriptCommand>();
			script.Add(new CpxScriptCommand(0, "SC.12"));

			if (_emvSessionOpen)
			{
				script.Add(new CpxScriptCommand(0, "EMV.STOP_TRANSACTION\x1C" + "00"));
				script.Add(new CpxScriptCommand(0, "EMV.CLOSE_SESSION"));
			}

			// The caller's commands are copied only up to the first IDLE or ENDTRANS, because this
			// script supplies its own ending. Anything after that point is dropped, not just the
			// conflicting command.
			if (commandList != null && commandList.Length > 0)
			{
				// filter out commands which would conflict with the above
				foreach (CpxScriptCommand cmd in commandList)
				{
					string type = GetCommandType(cmd.Command);
					
					if (type == "IDLE" || type == "ENDTRANS")
						break;
					
					script.Add(cmd);
				}
			}

			// When card-removal prompting is on and a card is still inserted, the removal prompt
			// takes the place of the IDLE command.
			if(_cardInserted && _configuration.PesterForCardRemoval)
			{
				_removeCardReason = RemoveCardReason.TransactionEnd;

				CpxScriptCommand[] cpxRemoveCardScript = this.CreatePromptForCardRemovalScript(
					CpxBlankLine,
					GetCpxText(ZalroNo.Message.PINPadMessageID.REMOVE_CARD),
					CpxBlankLine, CpxBlankLine);
				script.AddRange(cpxRemoveCardScript);
			}
			else
			{
				script.Add(new CpxScriptCommand(0, "IDLE"));
			}
			this.RunBackgroundScript("TerminatePaymentScript", script.ToArray());
		}

		public override void RequestRead(CardReadOptions options)
		{
			throw new NotSupportedException();			
		}

		public override void CancelRequestRead()
		{
			TerminatePayment(null);
		}

		void RaisePaymentCompleteEvent()
		{
			MsrInputEventFields pc = new MsrInputEventFields();
			pc.EventType = OldMsrEventType.PaymentComplete;
			RaisePaymentInput(pc);
		}

		/// <summary>
		/// chip decline needs to be reversed only if the decline was
		/// issued by our authorization scripts or never authorized.
		/// 
		/// only if the TC/ARQC callback resposne is a reject and the
		/// authorization response data contained the Offline flag would
		/// the host consider the transaction's status adjudicated
		/// </summary>
		bool ChipDeclineNeedsReversal(ChipData cd)
		{
			if (_authResponseData == null)
				return true;	//	there was no authorization

			if (_authResponseData.Offline)
				return false;	//	the stroke went through but the EMV transaction was not accepted
			
			if (_authResponseData.Decision == "REJECT" || _authResponseData.Decision == "ERROR" || _authResponseData.Decision == "FAILURE")
				return false;	// we didn't get far enough to warrant reversal

			return true;
		}

		/// <summary>
		/// Only queues the reply onto the engine script, so the result is always Pending. The
		/// outcome arrives later through payment input events.
		/// </summary>
		public override HostResponseStatus ProcessHostResponse(HostResponseData result)
		{
			_authResponseData = result;


			CpxEngineScript proc = new CpxEngineScript(
				"ProcessAuthResponseScript",
				new CpxEngineMessageHandler(this.EmvStateMessageHandler),
				new CpxScriptCommand[] { new ProcessAuthResponseCommand(result) });
			RunEngineScript(proc);

			return HostResponseStatus.Pending;
		}

		/// <summary>
		/// A missing setting, or one that is not a bool, gives the default.
		/// </summary>
		bool GetBoolKernelSetting(Atom settingKey, bool defaultValue)
		{
			object v = _kernel.GetSetting(settingKey);
			if (v is bool)
				return (bool)v;

			return defaultValue;
		}

		bool ForceMacKeyDesync()
		{
			return GetBoolKernelSetting(setting_ForceMacKeyDesync, false);
		}

		bool ForcePinKeyDesync()
		{
			return GetBoolKernelSetting(setting_ForcePinKeyDesync, false);
		}

		bool TestMacFailure()
		{
			return GetBoolKernelSetting(setting_TestMacFailures, false);
		}

		bool SendInvalidMac()
		{
			return GetBoolKernelSetting(setting_SendInvalidMac, false);
		}

		bool SendInvalidPin()
		{
			return GetBoolKernelSetting(setting_SendInvalidPin, false);
		}

		/// <summary>
		/// The MAC is checked only when a calculator exists and the reply carries a MAC. New
		/// working keys are loaded before the check, because the response MAC covers the new keys.
		/// </summary>
		bool DoProcessAuthResponse(IScriptCommandApi api, HostResponseData result)
		{
			_authorizing = false;

			bool retryNeeded = false;
			bool needsPinKeyEntered = false;

			_paymentState.MacValue = result.Mac;
			_paymentState.MacKey = result.MacKey;
			_paymentState.PinKey = result.PinKey;
			_paymentState.FieldKey = result.FieldKey;
			_paymentState.HostControlData = result.HostControlData;
			_paymentState.ApprovalCode = result.ApprovalCode;
			_paymentState.ApprovedAmount = result.ApprovedAmount;

			if (_macCalculator != null && result.Mac != null)	//	the mac would be null if the transaction wasn't authorized
			{
				try
				{
					//	verify the host response
					bool keysChanged = false;

					// Keys that changed and were loaded here are only committed to _curKeyData
					// after the MAC verifies. On a mismatch, the old keys are reloaded below.
					if (_hostSupport.AreKeysChanged(_paymentState, result))
					{
						_paymentState.KeysChanged = keysChanged = true;

						if (result.MacKey != null)
							LoadWorkingKey(SessionKeyType.MacKey, result.MacKey);

						if (result.PinKey != null)
						{
							needsPinKeyEntered = true;
							LoadWorkingKey(SessionKeyType.PinKey, result.PinKey);
						}

						if (result.FieldKey != null)
							LoadWorkingKey(SessionKeyType.FieldKey, result.FieldKey);
					}
					else
					{
						_paymentState.NewKeysPending = false;
					}

					byte[] hostResponseBlock = _macCalculator.GetTransactionResponseMacBlock(_paymentState);
					char comparisonResult = VerifyMac(hostResponseBlock, result.Mac);

					if (TestMacFailure())
					{
						LogMessage(Logging.MsrLogLevel.Warning, "testMacFailure is set, forcing MAC failure");
						comparisonResult = 'X';
					}

					// Any result other than '0' counts as a mismatch.
					if (comparisonResult != '0')
					{
						log.LogMessage(Logging.MsrLogLevel.Error, "Host response MAC mismatch! " + comparisonResult);

						// Only the key types that the reply replaced are rolled back. If a
						// rollback fails, a new key exchange is requested.
						if (_curKeyData != null)
						{
							try
							{
								if (result.MacKey != null)
									LoadWorkingKey(SessionKeyType.MacKey, _curKeyData.MacKey);
							}
							catch
							{
								log.LogMessage(Logging.MsrLogLevel.Warning, "Unable to restore old MAC key");
								_keysNeeded = true;
							}
							
							try
							{
								if (result.PinKey != null)
									LoadWorkingKey(SessionKeyType.PinKey, _curKeyData.PinKey);
							}
							catch
							{
								log.LogMessage(Logging.MsrLogLevel.Warning, "Unable to restore old PIN key");
								_keysNeeded = true;
							}
							
							try
							{
								if (result.FieldKey != null)
									LoadWorkingKey(SessionKeyType.FieldKey, _curKeyData.FieldKey);
							}
							catch
							{
								log.LogMessage(Logging.MsrLogLevel.Warning, "Unable to restore old field key");
								_keysNeeded = true;
							}
						}

						HostSupportAction action = _hostSupport.AfterBadAuthResponse(_paymentState, result);
						if (action == HostSupportAction.RequestKeys)
							_keysNeeded = true;

						TerminatePayment(CreateCancelResult(PaymentCancelReason.MacMismatch, "Host response MAC mismatch"));
						return true;
					}

					log.LogMessage(Logging.MsrLogLevel.Verbose, "Host response MAC verified");
					
					//	Successfully verified the host result
					if (keysChanged)
					{
						if (result.MacKey != null)
							_curKeyData.MacKey = result.MacKey;
						
						if (result.PinKey != null)
							_curKeyData.PinKey = result.PinKey;

						if (result.FieldKey != null)
							_curKeyData.FieldKey = result.FieldKey;

						_paymentState.PinKey = _curKeyData.PinKey;
						_paymentState.MacKey = _curKeyData.MacKey;
						_paymentState.FieldKey = _curKeyData.FieldKey;

						//	If the keys were changed, issue a key acceptance response
						byte[] keyChangeBlock = _macCalculator.GetKeyLoadResponseMacBlock(_paymentState);
						// The key acceptance MAC is stored with the keys, so it is persisted
						// together with them.
						string macKeyChangeResponse = CalculateMac(keyChangeBlock);
						_curKeyData.Mac = macKeyChangeResponse;

						if (_hostSupport != null)
							_hostSupport.AfterKeyLoad(_paymentState, result, false);

						PersistSessionKeys(_curKeyData);
					}

					_paymentState.KeysChanged = false;
					_paymentState.NewKeysPending = false;
				}
				catch (Exception ex)
				{
					HostSupportAction action = _hostSupport.AfterBadAuthResponse(_paymentState, result);
					if (action == HostSupportAction.RequestKeys)
						_keysNeeded = true;

					log.LogMessage(Logging.MsrLogLevel.Error, "Error doing MAC stuff: {0}", ex);
					TerminatePayment(CreateFailureResult(OldMsrEventType.InternalError, ex.Message));
					return true;
				}
			}
            if (_hostSupport != null)
            {
                HostSupportAction action = _hostSupport.AfterAuthorize(_paymentState, result);
                if (action != HostSupportAction.None)
                {
                    log.LogMessage(Logging.MsrLogLevel.Information, "Host support manager says: " + action);
                    switch (action)
                    {
                        case HostSupportAction.RequestKeys:
                            _keysNeeded = true;
                            break;
                        case HostSupportAction.RetryTransaction:
                            retryNeeded = true;
                            break;
                    }
                }
            }

			// A cancel or failure that came in while authorizing wins over the host decision. It
			// is reported and the idle script runs.
			if (_failureDuringAuthorization != null)
			{
				RaisePaymentInput(_failureDuringAuthorization);
				this.RunIdleScript();
				return true;
			}

			if (_chipMode)	//	chip mode!
			{
				if (retryNeeded && RetryChipAuth())
					return true;

				ContinueChipPayment(result);
			}
			else			//	magtek CPX mode
			{
				if (retryNeeded && RetrySwipeAuth(api, needsPinKeyEntered))
					return true;

				PaymentComplete(result);
			}

			return true;
		}

		/// <summary>
		/// Takes the saved go-online data atomically, so only one retry can use it. A second call
		/// finds null and returns false.
		/// </summary>
		bool RetryChipAuth()
		{
			MsrInputEventFields gor;
			// extract the original eventfields
			gor = Interlocked.Exchange(ref _emvGoOnlineData, null);

			if (gor == null)
				return false;	// this shouldn't happen

			//	re-run the mac calculation
			if (!CalculateInteracMac())
				return false;

			// populate the Mac and sequence numbers
			gor.Mac = _paymentState.MacValue;
			gor.PosSeqNum = _paymentState.InteracSequenceNumber;

			RequestAuthorization(gor);

			return true;
		}

		/*
		 * the bulk of this is to determine what type of retry this transaction needs, if any:
		 *   - prompt for a new PIN key (the host sent a new PIN key)
		 *   - recalculate the interac MAC (the depth/offset changed)
		 * 		
		 **/
		bool RetrySwipeAuth(IScriptCommandApi api, bool newPinKey)
		{
			if (!_interacMode)
				return false;

			if (newPinKey)
			{
				RunBackgroundScript("InteracOnlinePin", new CpxScriptCommand[] {
					new CpxDelegateScriptCommand("PromptForPin()", PromptForPin, -1) } );
			}
			else 
			{
				RunBackgroundScript("GetInteracMac", new CpxScriptCommand[] {
					new CpxDelegateScriptCommand("CalculateInteracMac()", SendInteracMacCalculateCommand, -1) } );
			}
			
			return true;
		}

		/// <summary>
		/// Send a "payment complete" result code to the MsrHost
		/// </summary>
		HostResponseStatus PaymentComplete(HostResponseData result)
		{
			_approvedAmount = result.ApprovedAmount;

			// Cashback and tip are removed before comparing with the amount due. For example, an
			// approval of 55.00 with 5.00 tip against 50.00 due gives 50.00, a full approval. An
			// approval of 30.00 gives a partial.
			decimal netTenderAmount = _approvedAmount - _cashbackAmount.GetValueOrDefault() - _tipAmount.GetValueOrDefault();

			// Any decision other than ACCEPT runs the decline script.
			if (result.Decision == "ACCEPT")
			{
                // see if the entire balance has been tendered
                if (netTenderAmount == _origAmountDue)
				{
					log.LogMessage(Logging.MsrLogLevel.Debug1, "Decision is ACCEPT, net tender amount is equal to amount due, running ApprovalScript");

					RunBackgroundScript("ApprovalScript", this._configuration.Completion.ApprovalScript);
					RaisePaymentCompleteEvent();
					return HostResponseStatus.Success;
				}
				else
				{
					log.LogMessage(Logging.MsrLogLevel.Debug1, "Decision is ACCEPT, net tender amount ({0:C}) not equal to amount due ({1:C}), running PartialScript", netTenderAmount, _origAmountDue);

					RunBackgroundScript("PartialScript", this._configuration.Completion.PartialScript);
					RaisePaymentCompleteEvent();
					return HostResponseStatus.Success;
				}
			}
			else
			{
				log.LogMessage(Logging.MsrLogLevel.Debug1, "Decision is '{0}', running DeclineScript", result.Decision);

				RunBackgroundScript("DeclineScript", this._configuration.Completion.DeclineScript);
				RaisePaymentCompleteEvent();
				return HostResponseStatus.Success;
			}					
		}

        HostResponseStatus ContinueChipPayment(HostResponseData result)
        {
            if (result == null)
                throw new ArgumentNullException("result");

            // A cancel event that is already set means the payment was terminated.
            if (_cancelPayment.WaitOne(0, false))
                throw new InvalidOperationException("There is no transaction in progress.");
            if (!_chipMode)
                throw new InvalidOperationException("The current transaction is not an online chip transaction.");

            _approvedAmount = result.ApprovedAmount;

            VegaEmvService select;
			VegaEmvReason reason;
            bool isDecline = false;
            // Offline or FAILURE replies go on with host-not-available, which lets the card
            // decide. ERROR or REJECT stop the EMV transaction. Anything else continues online.
            if (result.Offline || result.Decision == "FAILURE")
            {
                log.LogMessage(Logging.MsrLogLevel.Verbose, "ContinueChipPayment: Replying with EMV_GO_ONLINE / EMV_HOST_NOT_AVAILABLE");
                select = VegaEmvService.EMV_GO_ONLINE;
				reason = VegaEmvReason.EMV_HOST_NOT_AVAILABLE;
            }
			else if (result.Decision == "ERROR" || result.Decision == "REJECT")
			{
                log.LogMessage(Logging.MsrLogLevel.Verbose, "ContinueChipPayment: Replying with EMV_STOP_TRANSACTION / EMV_OK");
                select = VegaEmvService.EMV_STOP_TRANSACTION;
                reason = VegaEmvReason.EMV_OK;
                isDecline = true;
            }
            else
            {
                log.LogMessage(Logging.MsrLogLevel.Verbose, "ContinueChipPayment: Replying with EMV_GO_ONLINE / EMV_OK");
                select = VegaEmvService.EMV_GO_ONLINE;
                reason = VegaEmvReason.EMV_OK;
            }

			bool v = SendEmvGoOnlineResponse(select,reason,result);
            if (!v)
                throw new MsrFailureException("Error sending response message to VEGA!");

            if (isDecline)
            {
                RunBackgroundScript("DeclineScript", this._configuration.Completion.DeclineScript);
                RaisePaymentCompleteEvent();
                return HostResponseStatus.Success;
            }

            // For approvals, completion arrives later through EMV messages from the device.
            return HostResponseStatus.Pending;			
		}

		#endregion

		#region IMsrDeviceDriver Members

		protected override void OnDeviceRemoved()
		{
			// Signals shutdown before base cleanup, so the idle thread stops waiting on the
			// device.
			_shutdownSignal.Set();

			base.OnDeviceRemoved();
		}

		void RaisePaymentInput(MsrInputEventFields f)
		{
			f.State = _paymentState;

			f.FallbackReason = this._msrFallbackMode;

			// Copies chip tags into the payment state before the event is raised, so handlers see
			// them. Missing tags leave earlier values in place.
			if (f.ChipData != null)
			{
				ChipDataElement ctag;

				if ((ctag = f.ChipData[ChipTags.UnpredictableNumber]) != null)
					_paymentState.UnpredictableNumber = ctag.StringValue;

				if ((ctag = f.ChipData[CpxTlvParser.ChipTag_Vega_TACDefault]) != null)
					_paymentState.TACDefault = ChipTags.Formats.b.GetStringValue(ctag);

				if ((ctag = f.ChipData[CpxTlvParser.ChipTag_Vega_TACDenial]) != null)
					_paymentState.TACDenial = ChipTags.Formats.b.GetStringValue(ctag);

				if ((ctag = f.ChipData[CpxTlvParser.ChipTag_Vega_TACOnline]) != null)
					_paymentState.TACOnline = ChipTags.Formats.b.GetStringValue(ctag);

				if ((ctag = f.ChipData[CpxTlvParser.ChipTag_VegaIssuerScriptResults]) != null)
					f.IssuerScriptResults = HexUtil.HexFromBytes(ctag.Value);
			}

			if (f.EventType == OldMsrEventType.PaymentComplete && this._hostSupport != null && IsFollowupRequired(f))
				f.FollowupRequired = true;

			OnInput(MsrInputEventArgs.Create(f));
		}

		public override MsrDeviceFeatureStatus IsFeatureSupported(MsrDeviceFeature feature)
		{
			switch(feature)
			{
				case MsrDeviceFeature.SigCap:
				case MsrDeviceFeature.UnsolicitedReads:
					return MsrDeviceFeatureStatus.NotSupported;
			}

			return MsrDeviceFeatureStatus.Unknown;
		}

		public override string DevicePath
		{
			get { return this._devicePath; }
		}

		static bool Is51Response(byte[] x)
		{
			return StartsWith(x, "51.");
		}

		public override void PreInitialize()
		{
			log.LogMessage(Logging.MsrLogLevel.Debug1, "Trying to attach to CPX device: {0}", DevicePath);

			input_thread.Start();

			string step = "Preparing";
			try
			{
				step = "Sending 50.x";
				// The deadline uses a signed difference, so it stays correct when TickCount wraps.
				int deadline = Environment.TickCount + InitialTimeout;
				bool ok = false;

				// PreInitialize runs in the face of the lane's power up handling, but the
				// first read always fails, try for up to RqInitialTimeout seconds, First time
				// is free.
				ok = CancelCurrentCommand();

				while (!ok && (deadline - Environment.TickCount) > 0)
				{
					// A 5 second pause between cancel attempts. The first attempt is made with no
					// delay.
					Thread.Sleep(5000);
					ok = CancelCurrentCommand();
				}

				if (!ok)
					throw new Exception("PreInitialize: Unable to perform 50. command");

				//	cancel any active EMV session
				if (!dev.StopEmvSession())
					throw new Exception("PreInitialize: StopEmvSession failed");

				//	cancel any pending smart card transactions
				if (!CancelSmartCardCommand())
					throw new Exception("PreInitialize: CancelSmartCardCommand failed");

				step = "(end of setup sequence!)";
			}
			catch (Exception ex)
			{
				log.LogMessage(Logging.MsrLogLevel.Error, "Error while attaching to MSR device: {0}", ex);

				throw new Exception("PreInitialize: Failure occured at step " + step, ex);
			}
		}

		static bool Is5DResponse(byte[] x)
		{
			return StartsWith(x, "5D.");
		}

		/// <summary>
		/// Builds "5D." followed by an optional type digit: ASCII '0' ORed with the type value.
		/// Type 3 gives "5D.3". The reply is split on '/'. This returns null if no 5D reply arrives
		/// within 1500 ms.
		/// </summary>
		string[] GetDeviceInformation(DeviceInformationType type)
		{
			byte[] request;
			
			if (type == DeviceInformationType.Unknown)
			{
				request = new byte[] { 0x35, 0x44, 0x2E };
			}
			else
			{
				request = new byte[] { 0x35, 0x44, 0x2E, 0x30 };
				request[3] |= (byte)type;
			}

			byte[] reply = SendMessageWaitReply(request, 1500, new Predicate<byte[]>(Is5DResponse));
			if (reply == null)
				return null;

			return Encoding.GetString(reply).Split('/');
		}

		public override void GetIdentity(MsrDeviceProperties identity)
		{
			identity.Driver = "cpx";

			string[] cpxInfo = GetDeviceInformation(DeviceInformationType.CpxInfo);
			if (cpxInfo != null && cpxInfo.Length > 2)
				identity.AppManufacturer = cpxInfo[2];

			string[] devType = GetDeviceInformation(DeviceInformationType.DeviceType);
			if (devType != null && devType.Length > 1)
				identity.AppProduct = devType[1];

			// serial number
			string sn = GetDeviceSerialNumber();
			if (sn != null)
				identity.AppSerialNumber = sn;

			// serial number #2
			string sn2 = GetDeviceSerialNumber2();
			if (sn2 != null)
				identity.AppSerialNumber2 = sn2;
		}

		/// <summary>
		/// Caches the serial number only after a successful read, so failures are retried on the
		/// next call.
		/// </summary>
		string GetDeviceSerialNumber()
		{
			if (_deviceSerialNumber != null)
				return _deviceSerialNumber;

			string[] sd = GetDeviceInformation(DeviceInformationType.HardwareSerial);
			if (sd != null && sd.Length > 1)
				return _deviceSerialNumber = sd[1];

			return null;
		}

		string GetDeviceSerialNumber2()
		{
			if (_deviceSerialNumber2 != null)
				return _deviceSerialNumber2;

			string[] sd = GetDeviceInformation(DeviceInformationType.SerialOptions);
			if (sd != null && sd.Length > 1)
				return _deviceSerialNumber2 = sd[1];

			return null;
		}

		static bool Is6TResponse(byte[] x)
		{
			return StartsWith(x, "6T.");
		}

		/// <summary>
		/// Persisted session keys are tried once at most. If they load, no KeysRequired event is
		/// raised.
		/// </summary>
		void RaiseKeysRequired()
		{
			if (_tryToLoadPersistedSessionKeys)
			{
				_tryToLoadPersistedSessionKeys = false;
				if (LoadPersistedSessionKeys())
					return;
			}

			// The key request gets a fresh payment state that holds only the merchant and terminal
			// IDs.
			this._paymentState = new PaymentState();
			this._paymentState.MerchantId = this.MerchantId;
			this._paymentState.TerminalId = this.TerminalId;

			MsrInputEventFields mef = new MsrInputEventFields();
			mef.State = this._paymentState;
			mef.EventType = OldMsrEventType.KeysRequired;
			this.OnInput(MsrInputEventArgs.Create(mef));
		}

		public override bool BeginKeyExchange(bool force)
		{
			if (!this._useKeyExchange)
				return false;

			// Forces a host key exchange by skipping the persisted keys.
			_tryToLoadPersistedSessionKeys = false; // default to false

			RaiseKeysRequired();
			return true;
		}

		#endregion

		TextReader OpenConfigFile()
		{
			try
			{
				OpenFileParameters ofp = new OpenFileParameters();
                ofp.Access = FileAccess.Read;
                ofp.Mode = FileMode.Open;
                // The file name is per lane. For example, lane 3 reads "cpxconfig-3.ini".
                ofp.Path = string.Format("cpxconfig-{0}.ini", Lane.LaneId);

                return new StreamReader(lsh.OpenFile(ofp));
			}
			catch(FileNotFoundException)
			{
				log.LogMessage(Logging.MsrLogLevel.Information, "Config file not found");
			}
			catch(Exception ex)
			{
				log.LogMessage(Logging.MsrLogLevel.Error, "Error opening configuration file: {0}", ex);
			}
			return null;
		}

		/// <summary>
		/// Returns null when the file is missing, fails to open, fails to parse, or has any parse
		/// errors. A file that is partly valid is not used.
		/// </summary>
		DeviceConfiguration ReadConfigFile()
		{
			TextReader txr = OpenConfigFile();
			if (txr == null)
				return null;

			try
			{
				DeviceConfiguration dc = CpxMsrDevice.GetBlankConfiguration();

				string[] errors = ParseV2ConfigFile(txr, dc);

				if (errors != null && errors.Length > 0)
				{
					log.LogMessage(Logging.MsrLogLevel.Error, "{0} error(s) while parsing config file:", errors.Length);

					for (int i = 0; i < errors.Length; i++)
						log.LogMessage(Logging.MsrLogLevel.Error, "#{0}: {1}", i + 1, errors[i]);
				}
				else
				{
					return dc;
				}
			}
			catch(Exception ex)
			{
				log.LogMessage(Logging.MsrLogLevel.Error, "Error opening configuration file: {0}", ex);
			}
			finally
			{
				txr.Dispose();
			}
			return null;
		}

		public override void Initialize(bool laneOpen)
		{
			Stopwatch sw = new Stopwatch();

			sw.Start();

			try
			{
				if (!MsrLibConfig.GetBoolSetting(this._kernel, setting_cpx_trace_init_sequence, true))
				{
					this.dev.EnableDebugOutput = false;
				}

				// These replies are indexed without null or length checks. A failed query throws
				// here and lands in the failure display below.
				string[] cpxInfo = GetDeviceInformation(DeviceInformationType.CpxInfo);
				string[] devType = GetDeviceInformation(DeviceInformationType.DeviceType);
				string[] serialNumber = GetDeviceInformation(DeviceInformationType.HardwareSerial);

				log.LogMessage(Logging.MsrLogLevel.Verbose, "Device Make/Model/Serial/AppVersion/AppDate: {0}\t{1}\t{2}\t{3}\t{4}/{5}",
					cpxInfo[2], devType[1], serialNumber[1], cpxInfo[4], cpxInfo[5], cpxInfo[6]);

				string[] e2eeMode = GetDeviceInformation(DeviceInformationType.E2EE);
				this._e2eeMode = e2eeMode[1] != "0";
				
				this._configuration = this.ReadConfigFile();

				if (this._configuration == null)
				{
					log.LogMessage(Logging.MsrLogLevel.Information, "Using default configuration parameters");
					_configuration = this.GetDefaultConfiguration();
				}

				// IDs set before Initialize take priority over the configuration.
				if (this.MerchantId == null)
					this.MerchantId = this._configuration.B2ConfigObject.Host.MerchantID;
				if (this.TerminalId == null)
					this.TerminalId = this._configuration.B2ConfigObject.Host.TerminalID;

				if (_configuration.Init != null && _configuration.Init.InitScript != null && _configuration.Init.InitScript.Length > 0)
				{
					int i = 0;
					foreach (CpxScriptCommand cmd in _configuration.Init.InitScript)
					{
                        i++;
						log.LogMessage(Logging.MsrLogLevel.Verbose, "Running init script step #{0}: {1}", i, cmd.Command);
						if (!ExecuteScriptCommand(cmd))
							throw new Exception("ExecuteScriptCommand failed");

						// A positive Duration pauses after the step, giving the device time before
						// the next command.
						if (cmd.Duration > 0)
							System.Threading.Thread.Sleep(cmd.Duration);
					}
				}

				if (_configuration.HostSupportType == HostSupporType.GlobalEast && !(HostSupport is GlobalNorthHostSupport))
					HostSupport = new GlobalNorthHostSupport(this._kernel, this.logShim, this.lsh);


                // The 6T reply byte at index 3 is '0' on success. A failed clock set only logs a
                // warning.
                string command_6t = "6T.1" + DateTime.Now.ToString("yyyyMMddHHmmss");
                log.LogMessage(Logging.MsrLogLevel.Information, "Setting device's clock: {0}", command_6t);

                byte[] x6t_reply = SendMessageWaitReply(command_6t, 1500, new Predicate<byte[]>(Is6TResponse));
                if (x6t_reply == null)
                    log.LogMessage(Logging.MsrLogLevel.Warning, "Unable to set device clock!");
                else if (x6t_reply[3] != (byte)'0')
                    log.LogMessage(Logging.MsrLogLevel.Warning, "6T (clock set) command returned failure!");



				log.LogMessage(Logging.MsrLogLevel.Verbose, "Device initialization complete");

				// Having a MAC calculator turns on key exchange and requests keys. The idle thread
				// raises KeysRequired the first time it takes the device.
				if (this._macCalculator != null)
				{
					this._useKeyExchange = true;
					this._keysNeeded = true;
				}

				// Runs only on success, which leaves debug output off after a failure.
				dev.EnableDebugOutput = true;
			}
			catch
			{
				try
				{
					// Shows a failure screen on a best-effort basis. Errors while showing it are
					// ignored, so the original exception is rethrown.
					Cpx58Mode0(CpxBlankLine, CpxMsrDevice.PadTo("Initialization", 16, 'C'), CpxMsrDevice.PadTo("Failed", 16, 'C'), CpxBlankLine);
				}
				catch
				{
				}
				throw;
			}
			finally
			{
				sw.Stop();
				LogMessage(Logging.MsrLogLevel.Verbose, "Initialization sequence completed in {0}", sw.Elapsed);
			}
		}

	}
}
