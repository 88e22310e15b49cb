namespace ZENLEVIO.SiO.Common.Database
{
    /// <summary>
    /// What IConnectStringManager builds a connection string from and parses one into. Nothing
    /// implements that manager yet, so it holds no parts.
    /// </summary>
    public class ConnectStringBuildInfo
    {
    }
}
