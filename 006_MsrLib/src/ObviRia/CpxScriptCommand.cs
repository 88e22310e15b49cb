/*
 * Pairs a command string with a duration for one script step; its virtual hooks report by default
 * that the command cannot run itself, and a subclass can override them to run through the device's
 * script API.
 */
using MsrLib;
using MsrLib.Logging;

namespace ObviRia
{
	internal enum CpxScriptCommandType
	{
		SendCommandExpectOK
	}

	//--------------------------------------------------
	internal class CpxScriptCommand
	{
		public int Duration;
		public string Command;

		public CpxScriptCommand() { }
		/// <summary>
		/// Both argument orders set the same two fields, and the single-argument form uses a
		/// duration of zero.
		/// </summary>
		public CpxScriptCommand(string command) : this(0, command) { }
		public CpxScriptCommand(string command, int duration) { Duration = duration; Command = command; }
		public CpxScriptCommand(int duration, string command) { Duration = duration; Command = command; }
		/// <summary>
		/// The type argument is not stored; the result matches the single-argument constructor with
		/// duration zero.
		/// </summary>
		public CpxScriptCommand(CpxScriptCommandType type, string command) : this(0, command) { }

		internal virtual bool CanSelfExecute { get { return false; } }
		internal virtual bool SelfExecute(CpxMsrDevice.IScriptCommandApi api) { return false; }
	}
}
