/*
 * Declares a console logger contract, a compression choice and GZip header OS codes; none holds
 * state or needs a call order.
 */
namespace WelsaLor.Logging
{
    public interface IConsoleLogger
    {
        void LogMessage(string subname, string message);

        /// <summary>
        /// A call with exactly two strings binds to the subname overload, not this one.
        /// </summary>
        void LogMessage(string format, params object[] args);
    }

    public enum CompressMode { Auto, Zip, GZip, BZip2, Compress }

    #region Additional Feature Enums

    public enum GZipOS
    {
        AutoDetect = -1,

        // The following values are specified in RFC 1952; section 2.3.1.  Do not change them.
        FAT = 0,
        Amiga = 1,
        VMS = 2,
        Unix = 3,
        VM_CMS = 4,
        AtariTOS = 5,
        HPFS = 6,
        Macintosh = 7,
        ZSystem = 8,
        CPM = 9,
        TOPS20 = 10,
        NTFS = 11,
        QDOS = 12,
        AcornRISCOS = 13,

        Unknown = 255,
    }

    #endregion

}
