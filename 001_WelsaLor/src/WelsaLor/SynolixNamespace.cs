namespace WelsaLor
{
    internal class SynolixNamespace
    {
        /// <summary>
        /// XML namespace identifier used by the Synolix types.
        /// </summary>
        public const string SynolixNamespaceName = "http://vendor.example/synolix/1.0/";
    }
}
