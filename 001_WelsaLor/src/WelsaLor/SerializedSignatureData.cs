namespace WelsaLor
{
    /// <summary>
    /// A signature as carried in a message: its format and the encoded data.
    /// </summary>
    public class SerializedSignatureData
    {
        public SignatureFormatType Format { get; set; }
        public string Data { get; set; }

        public static readonly SerializedSignatureData NoSignatureData = new SerializedSignatureData(SignatureFormatType.None, null);

        public SerializedSignatureData(SignatureFormatType format, string data)
        {
            Format = format;
            Data = data;
        }

        /// <summary>
        /// The signature serialized in the given format; an unset format gives the SigCap
        /// (sde308200) encoding.
        /// </summary>
        public static SerializedSignatureData Create(MsrLib.ISigCapData signature, SignatureFormatType format)
        {
            if (format == SignatureFormatType.None)
                format = SignatureFormatType.SigCap;
            return new SerializedSignatureData(format, SignatureUtil.SerializeSignature(signature, format));
        }
    }
}
