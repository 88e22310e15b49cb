namespace Synolix.Codec.Cobol
{
	/// <summary>
	/// The reply layout chosen by TRANQ004 requests: the TRANA002 body under its own message type.
	/// </summary>
	public class TranA004Codec : TranA002Codec
	{
		public TranA004Codec()
			: base("TRANA004")
		{
		}
	}
}
