using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace MsrLib.Utility {
	/// <summary>
	/// Reads a document as whichever of the given types has its root element.
	/// </summary>
	public class MultiTypeXmlSerializer {
		private readonly XmlSerializer[] _serializers;

		public MultiTypeXmlSerializer(params Type[] types) {
			_serializers = Array.ConvertAll(types, t => new XmlSerializer(t));
		}

		public object DeserializeXml(string xml) {
			using (XmlReader reader = XmlReader.Create(new StringReader(xml))) {
				reader.MoveToContent();
				foreach (XmlSerializer xs in _serializers) {
					if (xs.CanDeserialize(reader)) {
						return xs.Deserialize(reader);
					}
				}
				throw new InvalidOperationException("No type is known for the root element " + reader.Name);
			}
		}
	}
}
