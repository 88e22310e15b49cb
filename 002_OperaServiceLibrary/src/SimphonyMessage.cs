using System;
using WelsaLor;
using WelsaLor.Utilities;

namespace OperaServiceLibrary
{
	// The InputBase needs to be subclassed to add fields.
	public class SimphonyMessage : InputBase
	{
		// The constructor must call the base constructor.  It must also build the datamodel.
		internal SimphonyMessage(WelsaLor.Utilities.HttpRequestContext context) : base(context) {}

		/// <summary>
		/// This function is called on native .NET types.  Response is ASCII
		/// enccoded string that is sent to Simphony. This is ISL-specific
		/// implementation of base InputBase.ProcessMessage() function.
		/// </summary>
		/// <param name="message"></param>
		/// <returns></returns>
		internal object DoIt(object message)
		{
			try
			{
				//clear out sensitive data
				string scrubbed = Utilities.ScrubSensitiveDataFromMicros(message.ToString());
				context.entry.LogMessage("IslRequest", Ascii.FromBinary(scrubbed, EncodeMode.ESCAPE_NONE), false, true);
				// The raw message is parsed, not the scrubbed copy; only the logs use the scrubbed
				// and masked forms.
				Request r = Request.MakeRequest((string)message, context.entry);
				Request mcr = r.MaskedCloneForLog();
				context.entry.LogMessage("IslParsed", Serialize.SerializeToXmlFormatted(mcr), false, true);
				string response = r.ProcessMessage(this);
				context.entry.LogMessage("IslResponse", Ascii.FromBinary(response, EncodeMode.ESCAPE_NONE), false, true);  
				return response;
			}
			catch (Exception ex)
			{
				context.entry.LogMessage(ex);
				// Rethrown after logging so the caller still sees the failure.
				throw;
			}
		}
	}
}
