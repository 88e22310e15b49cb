namespace WelsaLor
{
    /// <summary>
    /// Runs a decoded request and returns the message to answer with (SynolixDispatcher).
    /// </summary>
    public interface IRequestDispatcher
    {
        MessageBase Dispatch(RequestBase request);
    }

    public delegate void DropEventHandler(object sender, DropEventArgs e);

    public enum LaneEnumeratorType
    {
        unspecified = 0,
        tcp,
        bt,
        none
    }
}
