/*
 * realOffline always reads false and ignores writes, so isOffline comes only from userOffline and
 * verbalOffline.
 */
namespace OperaServiceLibrary
{
    internal class OfflineState
    {
        internal bool userOffline { get; set; }
        internal bool verbalOffline { get; set; }
        internal bool realOffline { get { return false; } set { } }

        internal bool isOffline
        {
            get
            {
                return userOffline || realOffline || verbalOffline;
            }
        }
    }
}
