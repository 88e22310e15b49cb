namespace OperaServiceLibrary.NordaRex
{
    using System.Xml.Serialization;

	/// <summary>
	/// Represents one configuration item in the client configuration mapping.
	/// Mapping overrides values in the request with our internal values.
	/// </summary>
	public class PositouchClientConfig
	{
		/// <summary>
		/// XmlSerializer requires a public parameterless constructor.
		/// </summary>
		public PositouchClientConfig()
		{
		}


		string _workstationID;
        /// <summary>
        /// The attribute name is the configuration file format. Renaming the property is harmless,
        /// but changing the string breaks existing files.
        /// </summary>
        [XmlAttribute("WorkstationID")]
		public string WorkstationID
		{
			get { return _workstationID; }
			set { _workstationID = value; }
		}

		string _clientID;
		[XmlAttribute("ClientName")]
		public string ClientName
		{
			get { return _clientID; }
			set { _clientID = value; }
		}

        /// <summary>
        /// Kept as text. CreateFCCRequest uses it only when it parses as an integer.
        /// </summary>
        string _laneID;
        [XmlAttribute("LaneID")]
        public string LaneID
        {
            get { return _laneID; }
            set { _laneID = value; }
        }
	} 
}
