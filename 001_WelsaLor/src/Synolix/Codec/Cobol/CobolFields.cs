namespace Synolix.Codec.Cobol
{
	/// <summary>
	/// Fields shared by every COBOL layout: the header that starts each message and the result
	/// block that starts each reply body.
	/// </summary>
	public static class CobolFields
	{
		public static readonly CobolField MessageType						= new CobolField("MessageType", 8);
		public static readonly CobolField TerminalId						= new CobolField("TerminalId", 8);

		public static readonly CobolField DecisionCode						= new CobolField("DecisionCode", 1);
		public static readonly CobolField MessageText50						= new CobolField("MessageText50", 50);
		public static readonly CobolField ResponseCode10					= new CobolField("ResponseCode10", 10);
	}
}
