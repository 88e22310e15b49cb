using System;
using System.Collections.Generic;
using System.Text;
using System.Collections;
using System.Globalization;
using System.Diagnostics.Contracts;

using ZalroNo;
using static ZalroNo.ConfigObject;
using static ZalroNo.Message;

using MsrLib;
using MsrLib.Logging;
using System.Threading;
using System.Text.RegularExpressions;
using System.Xml.XPath;

namespace ObviRia
{
  internal partial class CpxMsrDevice : MsrDeviceDriverBase, IArgvBuilderVariableProvider
  {
    #region Inner Types

    /// <summary>
    /// This class processes the device configuration.
    /// </summary>
    private partial class V2ConfigFileParser
    {
      private static readonly Regex TimedScriptCommandRegex = new Regex(@"^(-[0-9]+),");

      private void ProcessAidEntry(IniFileEntry entry)
      {
        switch (entry.EntryType)
        {
          case IniEntryType.SectionStart:
            string sectionName = entry.SectionName.ToUpperInvariant();
            if (sectionName == "DEFAULTS")
            {
              currentAid = new AIDPropertiesEx();
            }
            else
            {
              // Each AID starts as a copy of the defaults as they stand at this point, so a
              // DEFAULTS section affects only AIDs that come after it.
              currentAid = (AIDPropertiesEx)defaultAid.Clone();

              if (aidCache.ContainsKey(sectionName))
              {
                // Repeating an AID section name is an error, not a merge.
                throw new Exception("There is already a definition for AID " + sectionName);
              }
              // The first 10 characters of the AID name the RID, which must already be defined.
              // Names shorter than 10 characters throw here.
              string parentRid = sectionName.Substring(0, 10);
              RIDProperties rid;
              if (!ridCache.TryGetValue(parentRid, out rid))
              {
                throw new Exception("RID " + parentRid + " must be defined before you can define AID " + sectionName);
              }
              currentAid.AID = sectionName;
              aidCache[sectionName] = currentAid;

              rid.AIDList.Add(currentAid);
            }
            break;

          case IniEntryType.Entry:
            string value = entry.Value;
            switch (entry.Key.ToLowerInvariant())
            {
              case "name":
                currentAid.Name = value;
                break;
              case "enablepartialselection":
                currentAid.EnablePartialSelection = ParseBool(value);
                break;
              case "enablefallback":
                currentAid.EnableFallback = ParseBool(value);
                break;
              case "appversion":
                currentAid.AppVersion = value;
                break;
              case "maxtargetpercentage":
                currentAid.MaxTargetPercentage = int.Parse(value);
                break;
              case "targetpercentage":
                currentAid.TargetPercentage = int.Parse(value);
                break;
              case "threshold":
                currentAid.Threshold = int.Parse(value);
                break;
              case "tacdefault":
                currentAid.TACDefault = value;
                break;
              case "tacdenial":
                currentAid.TACDenial = value;
                break;
              case "taconline":
                currentAid.TACOnline = value;
                break;
              case "defaulttdol":
                currentAid.DefaultTDOL = value;
                break;
              case "defaultddol":
                currentAid.DefaultDDOL = value;
                break;
              case "cardtype":
                currentAid.CardType = LookupCardType(value);
                break;
              default:
                break;
            }
            break;

          case IniEntryType.SectionEnd:
            if (entry.SectionName.Equals("Defaults", StringComparison.InvariantCultureIgnoreCase))
            {
              defaultAid = currentAid;
            }
            else if (currentAid.CardType == null)
            {
              // If the AID section does not specify a card type, attempt to guess it based on AID names we know about
              var cardType = new CardTypeDefinition();
              // AIDs with this prefix default to Interac card type "A"; every other AID without a
              // card type gets "B".
              if (currentAid.AID.StartsWith("A000000277"))
              {
                cardType.CardTypeCode = "A";
                cardType.Flags = CardTypeFlags.Interac;
              }
              else
              {
                cardType.CardTypeCode = "B";
                cardType.Flags = CardTypeFlags.None;
              }
              currentAid.CardType = cardType;
            }
            break;
        }
      }

      private void ProcessCaKeys(IniFileEntry entry)
      {
        switch (entry.EntryType)
        {
          case IniEntryType.SectionStart:
            // Each CA key section replaces the whole key list, so only the last such section
            // counts.
            cfg.B2ConfigObject.CAKeys = new List<CAKey>();
            break;

          case IniEntryType.Entry:
            string error;
            CAKey key = ParseGlobalCAKeyLine(entry.Value, out error);
            // A null key with a null error means the line is skipped silently.
            if (key != null)
            {
              cfg.B2ConfigObject.CAKeys.Add(key);
            }
            else if (error != null)
            {
              throw new Exception(error);
            }
            break;

          case IniEntryType.SectionEnd:
            break;
        }
      }
    }  // class V2ConfigFileParser

    #region CPX <-> Callback Translation Layer

    /// <summary>
    /// Describes a synchronous or asynchronous step performed by a script command.
    /// </summary>
    internal sealed class CpxMessage
    {
      /// <summary>
      /// This message is delivered by the engine when the script timer expires.
      /// </summary>
      public static readonly CpxMessage TimerExpired = new CpxMessage(CpxMessageType.TimerExpired, null, null, null);

      /// <summary>
      /// This is a special message sent by the engine during a cleanup sequence for a subroutine.
      /// </summary>
      public static readonly CpxMessage SubroutineCancel = new CpxMessage(CpxMessageType.SubroutineCancel, null, null, null);

      /// <summary>
      /// Describes the type of message represented by this instance.  Depending on this value, only one of the other
      /// fields should be non-null.
      /// </summary>
      public readonly CpxMessageType MessageType;

      /// <summary>
      /// This field specifies the received message data for StandardMessage message types.
      /// </summary>
      public readonly byte[] Data;

      /// <summary>
      /// This field specifies the synchronous response for EmvSyncMessage message types.
      /// </summary>
      public readonly CpxEmvSyncMessage SyncMessage;

      /// <summary>
      /// This field specifies the asynchronous event for EmvAsyncMessage message types.
      /// </summary>
      public readonly CpxEmvAsyncMessage AsyncMessage;

      public CpxMessage(CpxMessageType type, byte[] data, CpxEmvSyncMessage syncMessage, CpxEmvAsyncMessage asyncMessage)
      {
        this.MessageType = type;
        this.Data = data;
        this.SyncMessage = syncMessage;
        this.AsyncMessage = asyncMessage;
      }

      public static CpxMessage CreateStandard(byte[] data)
      {
        return new CpxMessage(CpxMessageType.StandardMessage, data, null, null);
      }

      public static CpxMessage CreateEmvSync(CpxEmvSyncMessage msg)
      {
        return new CpxMessage(CpxMessageType.EmvSyncMessage, null, msg, null);
      }

      public static CpxMessage CreateEmvAsync(CpxEmvAsyncMessage msg)
      {
        return new CpxMessage(CpxMessageType.EmvAsyncMessage, null, null, msg);
      }

      public string DescribeMessage()
      {
        switch (MessageType)
        {
          case CpxMessageType.StandardMessage:
            if (Data != null && Data.Length >= 2)
            {
              // The first two ASCII bytes are the message's command code.
              return Encoding.ASCII.GetString(Data, 0, 2) + ".x reply";
            }
            break;
          case CpxMessageType.EmvSyncMessage:
            if (SyncMessage != null)
            {
              return "VEGA " + SyncMessage.Function.ToString() + " reply";
            }
            break;
          case CpxMessageType.EmvAsyncMessage:
            if (AsyncMessage != null)
            {
              var sb = new StringBuilder();
              sb.Append("VEGA Async ")
                .Append(AsyncMessage.Service).Append(' ');
              if (AsyncMessage.Service == VegaEmvService.EMV_CALL_BACK)
              {
                // For callback events the reason is a step number, so it is shown as a step name.
                sb.Append("Step=").Append(((VegaEmvStep)AsyncMessage.Reason).ToString());
              }
              else
              {
                sb.Append("Reason=").Append(AsyncMessage.Reason.ToString());
              }
              if (AsyncMessage.Status != CpxEmvAsyncMessageStatus.Success)
              {
                sb.Append(" [Status=").Append(AsyncMessage.Status.ToString()).Append(']');
              }
              return sb.ToString();
            }
            break;
        }

        return MessageType.ToString();
      }
    }  // CpxMessage

    internal struct CpxMessageResult
    {
      public readonly CpxMessageResultAction Action;
      public readonly CpxEngineScript Subroutine;
      public CpxMessageResult(CpxMessageResultAction action)
      {
        this.Action = action;
        this.Subroutine = null;
      }
      public CpxMessageResult(CpxMessageResultAction action, CpxEngineScript subroutine)
      {
        this.Action = action;
        this.Subroutine = subroutine;
      }
      /// <summary>
      /// Properties return a new value each time; the struct is immutable.
      /// </summary>
      public static CpxMessageResult Handled { get { return new CpxMessageResult(CpxMessageResultAction.MessageHandled); } }
      public static CpxMessageResult DeferProcessing { get { return new CpxMessageResult(CpxMessageResultAction.DeferProcessing); } }
      public static CpxMessageResult ResumeScript { get { return new CpxMessageResult(CpxMessageResultAction.ResumeScript); } }
      public static CpxMessageResult Unhandled { get { return new CpxMessageResult(CpxMessageResultAction.Unhandled); } }
      public static CpxMessageResult StopScript { get { return new CpxMessageResult(CpxMessageResultAction.StopScript); } }
      public static CpxMessageResult AbortScript { get { return new CpxMessageResult(CpxMessageResultAction.AbortScript); } }
      public static CpxMessageResult CallSubroutine(CpxEngineScript subroutine) { return new CpxMessageResult(CpxMessageResultAction.CallSubroutine, subroutine); }
      public static CpxMessageResult TailCall(CpxEngineScript subroutine) { return new CpxMessageResult(CpxMessageResultAction.TailCall, subroutine); }
    }  // CpxMessageResult

    /// <summary>
    /// This class describes a script executed by the CpxEngine class.
    /// </summary>
    internal sealed class CpxEngineScript
    {
      /// <summary>
      /// Name of the script, for logging purposes
      /// </summary>
      public readonly string ScriptName;

      /// <summary>
      /// Delegate to handle messages from the device
      /// </summary>
      public readonly CpxEngineMessageHandler MessageHandler;

      /// <summary>
      /// Commands in this script, processed sequentially
      /// </summary>
      public readonly CpxScriptCommand[] Commands;

      /// <summary>
      /// 
      /// </summary>
      /// <param name="scriptName">Name of the script, for logging purposes</param>
      /// <param name="handler">Delegate to handle messages from the device</param>
      /// <param name="commands">Commands in this script, processed sequentially</param>
      public CpxEngineScript(string scriptName, CpxEngineMessageHandler handler, params CpxScriptCommand[] commands)
      {
        this.ScriptName = scriptName;
        this.MessageHandler = handler;
        this.Commands = commands;
      }
    }  // CpxEngineScript

    private sealed class CpxEngine : IScriptCommandApi, IMessageHandlerApi, IDisposable
    {
      public void RunNewScript(CpxEngineScript newScript)
      {
        // A null script is allowed; it interrupts the running script without starting another.
        if (newScript != null && newScript.Commands == null)
          throw new Exception("Someone tried to run a script with no commands!");

        // Assign the script before signalling so the engine thread reads it once it wakes.
        _newScript = newScript;
        _bgResetSignal.Set();
      }

      #region Inputs

      // Message queue entries are kept in receipt order
      readonly object _messageQueueSyncRoot = new object();
      readonly ManualResetEvent _messageAvailable = new ManualResetEvent(false);
      Queue<CpxMessage> _messageQueue = new Queue<CpxMessage>();

      // Frequently-remove-from-middle, so don't use a queue here
      List<CpxMessage> _deferredQueue = new List<CpxMessage>();

      #endregion Inputs

      public CpxEngine(CpxMsrDevice owner, ManualResetEvent shutdownSignal, Mutex deviceLock)
      {
        this._owner = owner;
        this._shutdownSignal = shutdownSignal;
        this._deviceLock = deviceLock;
        this._bgResetSignal = new AutoResetEvent(false);

        // Register out event handlers
        _owner.dev.MessageReceived = OnStandardMessageReceived;
        _owner.dev.EmvSyncResponseReceived = OnEmvSyncMessageReceived;
        _owner.dev.EmvAsyncMessageReceived = OnEmvAsyncMessageReceived;
      }

      public void Dispose()
      {
        // Setting the reset signal before Close wakes the engine thread so it stops waiting on
        // this handle.
        _bgResetSignal.Set();

        _bgResetSignal.Close();
      }

      /// <summary>
      /// Returns the device object that owns this engine.
      /// </summary>
      public CpxMsrDevice Owner { get { return _owner; } }

      #region IXtpApi Implementation

      public void SetTimer(int timeoutMs)
      {
        if (timeoutMs < 0)
          throw new ArgumentOutOfRangeException("timeoutMs", timeoutMs, "Timeout may not be negative.");

        _timerSet = true;
        // The expiry is stored in the current subroutine's state, so calling or returning from a
        // subroutine switches timers with it.
        _timerExpiration = Environment.TickCount + timeoutMs;
      }

      public void ClearTimer()
      {
        _timerSet = false;
      }

      /// <summary>
      /// Calls another subroutine by pushing the current subroutine onto the call stack and processing the specified routine until it terminates.
      /// Due to the design of this class, if the called subroutine attempt to call another subroutine, the message handlers for the outer routines
      /// are not recursively invoked to process the messages.
      /// </summary>
      /// <param name="subroutine">Routine to call.</param>
      void IScriptCommandApi.CallSubroutine(CpxEngineScript subroutine)
      {
        // Only recorded here. The main loop pushes the subroutine after the command returns and
        // its delay has been set.
        _newSubroutine = subroutine;
      }

      #endregion IXtpApi Implementation

      /// <summary>
      /// Returns the difference between the current time and the script timer.
      /// If the script timer has expired, zero is returned.
      /// </summary>
      /// <returns>Timer difference</returns>
      private int GetTimerLeft()
      {
        if (!_timerSet)
          return -1;

        // Subtraction keeps this correct when Environment.TickCount wraps past int.MaxValue,
        // because the wrapped difference is still the remaining time. A result of -1 means no
        // timer is set.
        int delta = _timerExpiration - Environment.TickCount;
        if (delta < 0)
          return 0;

        return delta;
      }

      private int GetNextCommandDelay()
      {
        switch (_currentSub.PreviousCmdWaitType)
        {
          case CommandDelayType.Infinite:
            return -1;

          case CommandDelayType.NonzeroDelay:
            // A wrapping TickCount difference gives the milliseconds left. An overdue stop time is
            // clamped to 0 so the loop moves to the next command.
            int delta = _currentSub.PreviousCmdStopTime - Environment.TickCount;
            if (delta < 0)
              delta = 0;

            return delta;

          default:
            return 0;
        }
      }

      private void PostMessage(CpxMessage message)
      {
        lock (_messageQueueSyncRoot)
        {
          _messageQueue.Enqueue(message);
          // Signalling inside the lock keeps the event in step with the queue contents.
          _messageAvailable.Set();
        }
      }

      /// <summary>
      /// Invoked by the comm manager to deliver standard messages
      /// </summary>
      /// <param name="sender"></param>
      /// <param name="message"></param>
      private void OnStandardMessageReceived(CpxCommManager sender, byte[] message)
      {
        // A filter that marks the message Handled keeps it away from the scripts. Only standard
        // messages pass through the filter.
        MessageFilter filter = _owner._msgfilter;
        if (filter != null)
        {
          var info = new MessageInfo(message);
          filter(info);
          if (info.Handled)
          {
            return;
          }
        }

        PostMessage(CpxMessage.CreateStandard(message));
      }

      /// <summary>
      /// Invoked by the comm manager to deliver EMV synchronous messages
      /// </summary>
      /// <param name="sender"></param>
      /// <param name="message"></param>
      private void OnEmvSyncMessageReceived(CpxEmvCommManager sender, CpxEmvSyncMessage message)
      {
        PostMessage(CpxMessage.CreateEmvSync(message));
      }

      /// <summary>
      /// Invoked by the comm manager to deliver EMV asynchronous messages
      /// </summary>
      /// <param name="message"></param>
      /// <returns></returns>
      private AsyncMessageResult OnEmvAsyncMessageReceived(CpxEmvCommManager sender, CpxEmvAsyncMessage message)
      {
        PostMessage(CpxMessage.CreateEmvAsync(message));
        // The device is told the event succeeded once it is queued, before any script has handled
        // it.
        return AsyncMessageResult.Success;
      }

      private CpxMessage GetNextInputEvent()
      {
        CpxMessage result;
        lock (_messageQueueSyncRoot)
        {
          if (_messageQueue.Count > 0)
          {
            result = _messageQueue.Dequeue();
          }
          else
          {
            result = null;
            _owner.log.LogMessage(MsrLogLevel.Critical, "Sanity check failed: GetNextInputEvent() was called, but the input queue was empty!");
          }

          // The event is reset under the same lock used to enqueue, so a message posted in between
          // cannot be left behind an unsignalled event.
          if (_messageQueue.Count == 0)
            _messageAvailable.Reset();
        }

        return result;
      }

      /// <summary>
      /// A sanity-checked method to process the next input event and return whether it should be dequeued.
      /// </summary>
      /// <returns></returns>
      private bool ProcessNextInputEvent()
      {
        CpxMessage message = GetNextInputEvent();
        if (message == null)
          return false;
        
        return ProcessInputEvent(message);
      }

      private bool ProcessInputEvent(CpxMessage message)
      {
        CpxMessageResult result;
        int abortDepth = DispatchInputEvent(message, out result);
        if (result.Action == CpxMessageResultAction.Unhandled)
        {
          _owner.log.LogMessage(MsrLogLevel.Warning, "Received a '{0}' message that was not handled by any of the currently running scripts!",
            message.DescribeMessage());
          return false;
        }
        else if (result.Action > CpxMessageResultAction.Unhandled)
        {
          // Defer and Resume actions require the input queue to not be reprocessed, so return after the switch instead of breaking out
          switch (result.Action)
          {
            case CpxMessageResultAction.DeferProcessing:
              _deferredQueue.Add(message);
              break;
            case CpxMessageResultAction.ResumeScript:
              // Hackity Smash - the command needs to be retried
              _currentSub.PreviousCmdWaitType = CpxEngine.CommandDelayType.ZeroDelay;
              break;
          }
          return false;
        }

        if (result.Action == CpxMessageResultAction.AbortScript)
        {
          _owner.log.LogMessage(MsrLogLevel.Warning, "Handler for '{0}' message is aborting the script!",
            message.DescribeMessage());
        }

        // The abortDepth outer subroutines above the handler that took the message get a
        // SubroutineCancel so they can clean up, then are popped. A depth of 2 cancels and pops
        // the current subroutine and the first caller, leaving the handler's own routine current.
        while (abortDepth > 0)
        {
          CpxMessage cancelMessage = CpxMessage.SubroutineCancel;
          var inputResult = CpxMessageResult.Unhandled;
          _currentSub.HandleMessage(this, cancelMessage, ref inputResult);

          _currentSub = _callStack.Pop();
          abortDepth--;
        }

        if (result.Action == CpxMessageResultAction.TailCall)
        {
          _owner.log.LogMessage(MsrLogLevel.Verbose, "Engine: Tail-call subroutine '{0}'", result.Subroutine.ScriptName);
          _currentSub = new SubroutineState(result.Subroutine);
        }
        else if (result.Action == CpxMessageResultAction.CallSubroutine)
        {
          _callStack.Push(_currentSub);

          _owner.log.LogMessage(MsrLogLevel.Verbose, "Engine: Calling subroutine '{0}'", result.Subroutine.ScriptName);
          _currentSub = new SubroutineState(result.Subroutine);
        }
        else
        {
          // Any other handled action pops one more level, so a handled message ends the routine
          // that took it. When only the sentinel remains, _currentSub.Script becomes null and the
          // main loop stops the script.
          _currentSub = _callStack.Pop();
          _owner.log.LogMessage(MsrLogLevel.Verbose, "Engine: After {0}, new call stack depth = {1}",
            result.Action, _callStack.Count);
        }

        return true;
      }

      /// <summary>
      /// Invokes the currently-running script handler(s), then decides whether to discard or defer the
      /// event based on the result.
      /// </summary>
      /// <param name="message">Message to deliver</param>
      /// <returns>Number of subroutines to unwind before acting on the result, or -1 if no handler took the message.</returns>
      private int DispatchInputEvent(CpxMessage message, out CpxMessageResult result)
      {
        result = new CpxMessageResult(CpxMessageResultAction.Unhandled);
        try
        {
          _currentSub.HandleMessage(this, message, ref result);
        }
        catch (Exception ex)
        {
          _owner.log.LogMessage(MsrLogLevel.Error, "Unhandled exception processing {0} event: {1}",
            message.DescribeMessage(), ex);
          // result has already been initialized to Unhandled, so we can fall through here
        }

        // Zero means the current subroutine handled the message and nothing needs unwinding.
        if (result.Action != CpxMessageResultAction.Unhandled)
          return 0;

        // Timer messages are only delivered to the current subroutine.
        if (message.MessageType == CpxMessageType.TimerExpired)
          return 0;

        // The call stack is walked from the most recent caller outward. pos counts the levels that
        // will be unwound before the result is applied.
        int pos = 0;
        foreach (SubroutineState substate in _callStack)
        {
          pos++;
          try
          {
            substate.HandleMessage(this, message, ref result);
          }
          catch (Exception ex)
          {
            _owner.log.LogMessage(MsrLogLevel.Error, "Unhandled exception processing {0} event: {1}",
              message.DescribeMessage(), ex);
          }
          if (result.Action != CpxMessageResultAction.Unhandled)
            return pos;
        }

        // No handler wanted this content, so leave it unprocessed
        return -1;
      }

      #region Background Script Execution

      private void StopIdleScript()
      {
        _owner.StopIdleScript();
      }

      private void CancelCurrentCommand()
      {
        _owner.CancelCurrentCommand();
      }

      private DeviceOwner _lastOwner
      {
        get { return _owner._lastOwner; }
        set { _owner._lastOwner = value; }
      }

      #region IScriptCommandApi Implementation

      private bool ScriptCmd_Goto(string goto_arg)
      {
        bool relative = false;

        // The sign decides relative versus absolute, so "+0" is a relative jump to the next
        // command while "0" restarts the script. An empty argument throws IndexOutOfRangeException
        // here.
        if (goto_arg[0] == '+' || goto_arg[0] == '-')
          relative = true;

        int int_goto_arg = int.Parse(goto_arg, NumberStyles.Integer, CultureInfo.InvariantCulture);

        if (relative)
        {
          if (int_goto_arg >= 0)
          {
            _currentSub.PC += int_goto_arg;
          }
          else
          {
            // A negative relative jump subtracts one more because PC was already advanced past the
            // GOTO before it ran; e.g. GOTO at index 5 with "-2" leaves PC at 6, and 6 + (-2 - 1)
            // = 3, two commands before the GOTO. A positive offset is counted from the command
            // after the GOTO.
            _currentSub.PC += int_goto_arg - 1;
          }
        }
        else
        {
          _currentSub.PC = int_goto_arg;
        }

        return true;
      }

      private bool ScriptCmd_ClearTimer()
      {
        ClearTimer();
        return true;
      }

      private bool ScriptCmd_SetTimer(string timer_arg)
      {
        int int_timer_arg = int.Parse(timer_arg, NumberStyles.Integer, CultureInfo.InvariantCulture);
        if (int_timer_arg < 0)
          return false;

        SetTimer(int_timer_arg);
        return true;
      }

      /// <summary>
      /// Runs the script commands handled by the engine itself and passes all other commands to the owner.
      /// </summary>
      /// <param name="cmd">Script command to run</param>
      private bool ExecuteScriptCommand(CpxScriptCommand cmd)
      {
        string command = cmd.Command;

        string command_type = CpxMsrDevice.GetCommandType(command);
        if (command_type == "NOP" || command_type == "NOOP")
        {
          // Do nothing!
          return true;
        }

        if (command.StartsWith("GOTO."))
        {
          return ScriptCmd_Goto(command.Substring(5));
        }

        if (command.StartsWith("TIMEOUT."))
        {
          return ScriptCmd_SetTimer(command.Substring(8));
        }

        if (command_type == "NOTIMEOUT")
        {
          return ScriptCmd_ClearTimer();
        }

        return _owner.ExecuteScriptCommand(this, cmd);
      }

      #endregion IScriptCommandApi Implementation

      // This is the main body of the engine thread
      public void EngineThreadProc()
      {
        // The engine loop begins by waiting for someone to call RunNewScript()
        WaitHandle[] newscript_wait_handles = new WaitHandle[2];
        newscript_wait_handles[0] = _shutdownSignal;
        newscript_wait_handles[1] = _deviceLock;

        WaitHandle[] signaling_wait_handles = new WaitHandle[3];
        signaling_wait_handles[0] = _shutdownSignal;
        signaling_wait_handles[1] = _bgResetSignal;
        signaling_wait_handles[2] = _messageAvailable;

        int which_wait;

        while (true)
        {
          // Wait for something to happen!
          which_wait = WaitHandle.WaitAny(signaling_wait_handles);

          // Quit signal
          if (which_wait == 0)
            return;

          // Message signal
          if (which_wait == 2)
          {
            // With no script running, incoming messages are taken off the queue and dropped so the
            // queue does not grow.
            GetNextInputEvent();
            continue;
          }

          // BgReset signal
          while (true)
          {
            if (_newScript == null)
              break;

            CpxEngineScript script = _newScript;

            // Make this new script active
            _owner.log.LogMessage(MsrLogLevel.Verbose, "Engine: Executing script '{0}'", _newScript.ScriptName);
            _currentSub = new SubroutineState(script);
            _callStack = new Stack<SubroutineState>();
            // A sentinel frame with no script sits at the bottom of the call stack; popping it
            // leaves a null Script, which is how the loops detect that every subroutine has ended.
            _callStack.Push(new SubroutineState(null));

            // stop the idle script and wait for the device to become available
            StopIdleScript();
            // Waiting on the mutex takes ownership of the device. ReleaseDevice after the script
            // gives it back.
            which_wait = WaitHandle.WaitAny(newscript_wait_handles);

            // Record who's using the hardware
            _lastOwner = DeviceOwner.BackgroundScript;

            // Shutdown event
            if (which_wait == 0)
              return;

            // Stop any command still running on the device
            try
            {
              CancelCurrentCommand();
            }
            catch (Exception ex)
            {
              _owner.log.LogMessage(MsrLogLevel.Verbose, "Engine: CancelCurrentCommand() failed: {0}", ex);
            }

            // A new script always starts from its first command.
            _currentSub.PC = 0;

            // Subroutine requested by the most recent command, if any
            CpxEngineScript newscript_override = null;
            bool exitScript = false;

            while (_currentSub.PC < _currentSub.Commands.Length)
            {
              // Handle the current command in the script
              int step = _currentSub.PC++;
              CpxScriptCommand cmd = _currentSub.Commands[step];

              bool success = false;
              try
              {
                // Cleared before each command so that only a subroutine requested by this command
                // is called.
                _newSubroutine = null;
                if (!ExecuteScriptCommand(cmd))
                {
                  _owner.log.LogMessage(MsrLogLevel.Error, "Script: error sending command at index {0} ('{1}')", step, cmd.Command);
                }
                else
                {
                  newscript_override = _newSubroutine;
                  success = true;
                }
              }
              catch (Exception ex)
              {
                _owner.log.LogMessage(MsrLogLevel.Error, "Script: cmd at index {0} ('{1}') failed: {2}", step, cmd.Command, ex);
              }
              if (!success)
              {
                // A failing command still advances the script. The ScriptError message lets the
                // running handlers react to it.
                PostMessage(new CpxMessage(CpxMessageType.ScriptError, null, null, null));
              }

              // Calculate timeout value for this command
              if (cmd.Duration == -1)
              {
                _currentSub.PreviousCmdWaitType = CpxEngine.CommandDelayType.Infinite;
              }
              else if (cmd.Duration <= 0)
              {
                _currentSub.PreviousCmdWaitType = CpxEngine.CommandDelayType.ZeroDelay;
              }
              else
              {
                _currentSub.PreviousCmdWaitType = CpxEngine.CommandDelayType.NonzeroDelay;
                _currentSub.PreviousCmdStopTime = Environment.TickCount + cmd.Duration;
              }

              // If the command requested a subroutine, run that subroutine instead of the regular script
              if (newscript_override != null)
              {
                _owner.log.LogMessage(MsrLogLevel.Verbose, "Engine: Calling subroutine '{0}'", newscript_override.ScriptName);
                _callStack.Push(_currentSub);
                _currentSub = new SubroutineState(newscript_override);
              }

              // Wait until the next command is ready to go
              while (true)
              {
                // Determine how long to wait; use shorter of timer and command timeouts
                int timerLeft = GetTimerLeft();
                int nextWait = GetNextCommandDelay();
                int getWaitTime;

                // -1 means wait forever for WaitAny. The shorter of the two finite waits wins, and
                // if neither is finite the wait is infinite.
                if (timerLeft >= 0 && nextWait >= 0)
                  getWaitTime = Math.Min(timerLeft, nextWait);
                else if (timerLeft >= 0)
                  getWaitTime = timerLeft;
                else
                  getWaitTime = nextWait;

                // Wait until that happens! (or the stop signal)
                which_wait = WaitHandle.WaitAny(signaling_wait_handles, getWaitTime, false);

                // Stop signal
                if (which_wait == 0)
                {
                  exitScript = true;
                  break;
                }

                //We were interrupted..
                if (which_wait == 1)
                {
                  exitScript = true;
                  break;
                }

                // timeout on WaitHandle.WaitAny() call
                if (which_wait == WaitHandle.WaitTimeout)
                {
                  // If this was a timer timeout, post a message so the active script can react to it
                  if (timerLeft >= 0 && GetTimerLeft() == 0)
                  {
                    ClearTimer();
                    // Since the timer messages are likely unique, don't bother to defer them.
                    ProcessInputEvent(CpxMessage.TimerExpired);
                  }

                  // Else just keep waiting; shouldn't happen though since a step stop timeout is supposed to interrupt this call...
                }
                else if (which_wait == 2)
                {
                  // A new message is available, so go process it
                  ProcessNextInputEvent();
                }
                else
                {
                  _owner.log.LogMessage(MsrLogLevel.Critical, "CpxEngine: Sanity check failed: Message pump WaitAny returned unexpected value {0}", which_wait);
                  exitScript = true;
                  break;
                }

                // Only a finished command ends the wait. Infinite or NonzeroDelay commands keep
                // pumping messages until a handler resumes or the stop time passes.
                if (GetNextCommandDelay() == 0)
                {
                  // The command is complete; run the next command unless the script/subroutine has no more commands
                  if (_currentSub.Script == null || _currentSub.PC < _currentSub.Commands.Length)
                    break;

                  _owner.log.LogMessage(MsrLogLevel.Verbose, "CpxEngine: Fell off the end of script/subroutine '{0}'",
                      _currentSub.Script.ScriptName);

                  // Running past the last command returns to the caller, which then resumes at its
                  // own saved PC.
                  _currentSub = _callStack.Pop();
                  _owner.log.LogMessage(MsrLogLevel.Verbose, "CpxEngine: new call stack depth = {0} has script? {1}",
                    _callStack.Count, (_currentSub.Script != null));

                  // If we fell off the end of whatever script, exit the inner delay loop so the outer loop can evaluate
                  // whether the script is still running or whether it terminated
                  if (_currentSub.Script == null)
                    break;
                }
              }  // until timer expires

              if (exitScript)
                break;

              if (_currentSub.Script == null)
              {
                _owner.log.LogMessage(MsrLogLevel.Verbose, "CpxEngine: All subroutines terminated");
                break;
              }
            }

            // We can get here if the script was stopped or interrupted, or if there were no additional commands in the script
            _owner.ReleaseDevice();

            // Stop signal
            if (which_wait == 0)
            {
              return;
            }

            // A bgReset signal (which_wait 1) loops back to pick up _newScript. Any other exit
            // goes back to waiting for signals.
            if (which_wait != 1)
              break;
          }
        }  // forever
      }
      #endregion Background Script Execution

      #region Private Type Declarations

      private enum CommandDelayType
      {
        /// <summary>
        /// The command was just issued; there is no command timeout in place (though an overall script timeout may be in effect).
        /// The previous command's delay setting doesn't matter when this value is in place.
        /// </summary>
        ZeroDelay,

        /// <summary>
        /// A command was issued, and GetNextCommandDelay() should return the number of ms until the expiration time
        /// </summary>
        NonzeroDelay,

        /// <summary>
        /// The command has no fixed duration; GetNextCommandDelay() returns -1.
        /// </summary>
        Infinite
      }  // CommandDelayType

      private struct SubroutineState
      {
        public readonly CpxEngineScript Script;

        public int PC;
        public bool TimerSet;
        public int TimerExpiration;

        /// <summary>
        /// Duration to wait for the most-recently completed script command.  ZeroDelay, NonzeroDelay and Infinite
        /// have the normal delay meanings for this timeout.
        /// </summary>
        public CommandDelayType PreviousCmdWaitType;
        public int PreviousCmdStopTime;

        public SubroutineState(CpxEngineScript script)
        {
          Script = script;
          PC = 0;
          TimerSet = false;
          TimerExpiration = 0;
          PreviousCmdWaitType = CommandDelayType.ZeroDelay;
          PreviousCmdStopTime = 0;
        }

        public CpxScriptCommand[] Commands
        {
          get { return Script.Commands; }
        }

        public void HandleMessage(IMessageHandlerApi engine, CpxMessage message, ref CpxMessageResult result)
        {
          if (Script != null && Script.MessageHandler != null)
          {
            Script.MessageHandler(engine, message, ref result);
          }
        }
      }  // SubroutineState

      #endregion Private Type Declarations

      private Stack<SubroutineState> _callStack;

      private SubroutineState _currentSub;

      private CpxMsrDevice _owner;

      private readonly Mutex _deviceLock;

      private AutoResetEvent _bgResetSignal;
      private readonly ManualResetEvent _shutdownSignal;

      private CpxEngineScript _newScript;
      private CpxEngineScript _newSubroutine;

      private bool _timerSet
      {
        get { return _currentSub.TimerSet; }
        set { _currentSub.TimerSet = value; }
      }

      private int _timerExpiration
      {
        get { return _currentSub.TimerExpiration; }
        set { _currentSub.TimerExpiration = value; }
      }
    }  // CpxEngine

    #endregion CPX <-> Callback Translation Layer

    /// <summary>
    /// Describes a helper that adds code to interact with the user.
    /// </summary>
    private abstract class UserInputHelper : ScriptEngineHelperBase
    {
      protected UserInputHelper(CpxMsrDevice owner)
        : base(owner)
      {
      }

      /// <summary>
      /// Called by the default input handler to notify subclasses that the user has provided a response.
      /// </summary>
      /// <param name="engine">Handler object for this engine; can be used to alter message processing</param>
      /// <param name="result">The handler can set this variable to control how the engine does to process this message</param>
      /// <param name="inputType">Describes the result of the operation; Normal means that userInput is valid</param>
      /// <param name="userInput"></param>
      protected abstract void OnPromptResult(IMessageHandlerApi engine, ref CpxMessageResult result, CpxInputType inputType, string userInput);

      protected CpxEngineScript BuildSubroutine(string scriptName, PINPadMessageID prompt, Cpx58PromptInputMode inputMode, int timeoutMs, int maxInputLength)
      {
        var pPrompt = _owner.GetSecurePrompt(prompt);
        string scriptCmd = BuildCpx58PromptInput(pPrompt, timeoutMs, inputMode, maxInputLength);
        // Duration -1 makes the prompt command wait until the handler ends the subroutine or the
        // timer fires.
        return new CpxEngineScript(scriptName, InputHandler,
          new CpxScriptCommand(scriptCmd, -1));
      }

      /// <summary>
      /// The default implementation simply invokes <see cref="OnPromptResult"/>.
      /// </summary>
      /// <param name="engine">Handler object for this engine; can be used to alter message processing</param>
      /// <param name="result">The handler can set this variable to control how the engine does to process this message</param>
      protected virtual void OnTimerExpired(IMessageHandlerApi engine, ref CpxMessageResult result)
      {
        OnPromptResult(engine, ref result, CpxInputType.Timeout, null);
      }

      /// <summary>
      /// The default implementation handles the timeout indicator by calling <see cref="OnTimerExpired"/>, and the input
      /// prompt response code by calling <see cref="OnPromptResult"/>.
      /// </summary>
      /// <param name="engine">Handler object for this engine; can be used to alter message processing</param>
      /// <param name="message">Message being processed</param>
      /// <param name="result">The handler can set this variable to control how the engine does to process this message</param>
      protected virtual void InputHandler(IMessageHandlerApi engine, CpxMessage message, ref CpxMessageResult result)
      {
        if (message.MessageType == CpxMessageType.TimerExpired)
        {
          OnTimerExpired(engine, ref result);
          return;
        }
        // Messages other than 58 responses are left Unhandled so outer routines may take them.
        if (message.MessageType == CpxMessageType.StandardMessage && Is58Response(message.Data))
        {
          string userInput;
          var inputType = ParseCpx58xPromptInputResponse(message.Data, out userInput);

          OnPromptResult(engine, ref result, inputType, userInput);
        }
      }
    }  // UserInputHelper

    private partial class AmountInputHelper : UserInputHelper
    {
      AmountInputResultCallback _callback;
    }
    #endregion Inner Types
  }  // CpxMsrDevice
}  // ObviRia
