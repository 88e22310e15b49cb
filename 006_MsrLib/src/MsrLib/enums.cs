namespace MsrLib
{
    using System.ComponentModel;

    /// <summary>
    /// Describes how the card data was entered.
    /// </summary>
    public enum CardEntryMode : int
    {
        /// <summary>
        /// The card entry mode is not, or has not been, set.
        /// </summary>
        Unspecified = 0,

        /// <summary>
        /// Manual card data entry (keyed in).
        /// </summary>
        keyed,

        /// <summary>
        /// Magnetic stripe read from the card.
        /// </summary>
        swiped,

        /// <summary>
        /// Card entry via near field communication (RFID/NFC).
        /// </summary>
        rfid,

        /// <summary>
        /// Card entry via the chip interface.
        /// </summary>
        icc,

        /// <summary>
        /// Values run in order from Unspecified = 0 to ricc = 5. New modes go after this one so
        /// existing numbers stay unchanged.
        /// </summary>
        ricc,
    }

    /// <summary>
    /// Describes the host's authorization status, if collected.
    /// </summary>
    public enum HostAuthorizationStatus : int
    {
        /// <summary>
        /// No attempt has been made to authorize the transaction.
        /// </summary>
        NotAttempted = 0,

        /// <summary>
        /// The transaction was submitted to the host and declined.
        /// </summary>
        OnlineDecline,

        /// <summary>
        /// The transaction was submitted to the host and
        /// reported as authorized as requested by the paycap.
        /// </summary>
        OnlineApproval,

        /// <summary>
        /// <para><b>
        /// Unsupported, not recommended.
        /// </b></para>
        /// <para>
        /// Used when the paycap requests that the transaction should be
        /// submitted to the host for authorization, but the
        /// paycap "fell back" to authorizing the transaction
        /// offline. Because this option is ill-defined, it should
        /// only be provided and used for backwards-compatibility
        /// with applications that pass it.
        /// </para>
        /// </summary>
        Offline,
    }

    /// <summary>
    /// The authorization status computed by the paycap.
    /// </summary>
    public enum AuthorizationStatus : int
    {
        /// <summary>
        /// The paycap declined the transaction locally.
        /// </summary>
        LocalDecline = 0,

        /// <summary>
        /// The paycap approved the transaction locally.
        /// </summary>
        LocalApproval,

        /// <summary>
        /// The transaction was declined by the host authorizer.
        /// </summary>
        OnlineDecline,

        /// <summary>
        /// The transaction was accepted by the host authorizer.
        /// </summary>
        OnlineApproval,

        /// <summary>
        /// Offline decline (no online approval).
        /// </summary>
        OfflineDecline,

        /// <summary>
        /// Offline approval.
        /// </summary>
        OfflineApproval,

        #region for internal use only
        /// <summary>
        /// The bit that is set in every approval status.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        _ApprovedMask = 1,

        #endregion for internal use only
    }

    /// <summary>
    /// A key pressed on the device's keypad; None is the default and means no key.
    /// </summary>
    public enum MsrDeviceKeys : int
    {
        None = 0,
        Enter,
        Cancel,
        Clear,
        F1,
        F2,
        F3,
    }

    /// <summary>
    /// Unspecified is zero and is the default. Savings is 1 and Checking is 2.
    /// </summary>
    public enum AccountType : int
    {
        Unspecified = 0,
        Unknown = Unspecified,

        Savings,

        Checking
    }

    /// <summary>
    /// No member has value 1. After Binary = 2 the values continue implicitly: Bcd = 3, Text = 4,
    /// Track2 = 5.
    /// </summary>
    public enum ChipDataElementFormatClass : int
    {
        Unknown = 0,

        Binary = 2,

        Bcd,

        Text,

        Track2

    } // end enum ChipDataElementFormatClass

    /// <summary>
    /// Indicates if a fallback was possible and/or how, if so.
    /// </summary>
    public enum FallbackMode : int
    {
        /// <summary>
        /// No fallback is possible.
        /// </summary>
        NoFallback = 0,

        /// <summary>
        /// A fallback is permitted because the card brand designated
        /// does not include a chip card payment application.
        /// </summary>
        BrandNotPresent = 2,

        /// <summary>
        /// Fallback is permitted because of a technical problem;
        /// for example, the paycap detected a communications error
        /// with the chip.
        /// </summary>
        Technical = 3,

        SwipePlusManualBin = 4,

        SwipePlusManualPan = 5

    } // end enum FallbackMode

    /// <summary>
    /// The failure codes are negative, while Success, Pending and Retransmit are zero or above.
    /// </summary>
    internal enum HostResponseStatus : int
    {
        Success = 0,
        Pending = 1,
        Retransmit = 2,
        MacMismatch = -1,
        OtherError = -2,
    }

    /// <summary>
    /// None is zero, so a default value requests no follow-up. RetryTransaction is 1 and
    /// RequestKeys is 2.
    /// </summary>
    internal enum HostSupportAction : int
    {
        None = 0,
        RetryTransaction,
        RequestKeys,
    }

    /// <summary>
    /// Unspecified is zero and is the default. DUKPT is 1 and Session is 2.
    /// </summary>
    internal enum KeyManagementMode : int
    {
        Unspecified = 0,
        DUKPT,
        Session
    }
}
