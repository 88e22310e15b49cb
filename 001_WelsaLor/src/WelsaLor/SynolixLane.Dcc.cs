namespace WelsaLor
{
    /// <summary>
    /// The lanes' shared DCC flag, apart from the lane itself so that the server side
    /// (FigaroFreewayDispatcher) can read it without the agent's lane code.
    /// </summary>
    public partial class SynolixLane
    {
        /// <summary>
        /// Static and shared across lanes. ProcessAuthorizeRequest sets it true at the start of
        /// every authorization and clears it only while a conversion offer is in progress. It stays
        /// true if the offer data is incomplete.
        /// </summary>
        private static bool noDCCAtAll = false;

        /// <summary>
        /// Returns whether or not this POS is setup to use DCC at all
        /// This is determined based upon whether it requests DCC information.
        /// </summary>
        public static bool NoDccAtAll()
        {
            return noDCCAtAll;
        }
    }
}
