/*
 * Defines the abstract base for every message: a lane number, plus an opaque codec object that is
 * left out of XML and binary serialization.
 */
using System;
using System.ComponentModel;
using System.Xml.Serialization;

namespace WelsaLor
{
    [Serializable]
    public abstract class MessageBase
    {
        [XmlIgnore]
        [NonSerialized]     // runtime codec state; copies (ObjectCopier) go without it
        private object _codecCookie;

        [XmlIgnore]
        [Browsable(false)]
        public object CodecCookie
        {
            get { return _codecCookie; }
            set { _codecCookie = value; }
        }

        [Meta.FieldName("laneID")]
        [XmlElement("laneId")]
        [Category("\t2-Common")]
        public int LaneId { get; set; }

        /// <summary>
        /// XmlSerializer recognises the ShouldSerialize naming pattern, so laneId is written only
        /// when it is nonzero and lane 0 is omitted from the XML.
        /// </summary>
        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool ShouldSerializeLaneId()
        {
            return LaneId != 0;
        }
    }
}
