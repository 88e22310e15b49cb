/*
 * Per-message routing fields; FormatterData caches the formatter's sequence number.
 */
namespace WelsaLor.SynolixConn
{
	public class MessageMetadata
	{
		public int LaneId;
		public string InterfaceName;
		public string TransportData;
		public object FormatterData;

		public MessageMetadata()
		{
		}
	}
}
