namespace MsrLib.Rba
{
    /// <summary>
    /// Callback interface that receives status updates while a file is written.
    /// </summary>
    public interface IRbaFileWriteEvents
    {
        /// <summary>
        /// Handler for file write status messages.
        /// </summary>
        /// <param name="reserved">A slot reserve for future use that should always be null.</param>
        /// <param name="e">The file write status.</param>
        void FileWriteStatus(object reserved, RbaFileWriteStatusEventArgs e);
    }
}
