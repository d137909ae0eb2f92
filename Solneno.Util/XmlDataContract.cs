/*
 * Represents a message envelope that converts to and from XML with XmlSerializer. ToXDCString
 * stamps the executing assembly's file version into the message, and Load reads it back. On the
 * receiving side, VersionsMatch compares the version in the message with the receiver's own
 * assembly version.
 */
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace Solneno.Util
{
	[XmlRoot("xdc")]
	public class XmlDataContract
	{
		/// <summary>
		/// Read once at construction from the executing assembly's file version, and never written
		/// to XML.
		/// </summary>
		readonly string _currentXDCVersion;

		[XmlIgnore]
		public string LocalXDCVersion
		{
			get { return _currentXDCVersion; }
		}

		[XmlElement("xdcVersion", DataType = "string")]
		public string XDCMessageVersion { get; set; }

		[XmlElement("session", DataType = "string")]
		public string Session { get; set; }

		[XmlElement("senderID", DataType = "string")]
		public string SenderID { get; set; }

		[XmlElement("recieverID", DataType = "string")]
		public string RecieverID { get; set; }

		[XmlElement("transactionID", DataType = "string")]
		public string TransactionID { get; set; }

		[XmlElement("transactionType", DataType = "string")]
		public string TransactionType { get; set; }

		[XmlElement("configurationUpdate", typeof (bool))]
		public bool ConfigurationUpdate { get; set; }

		[XmlIgnore]
		public bool VersionsMatch
		{
			// On a freshly built instance this compares against an unset message version until
			// ToXDCString stamps it.
			get { return LocalXDCVersion == XDCMessageVersion; }
		}

		[XmlElement("userControledSigning", typeof (bool))]
		public bool UserControlSigning { get; set; }

		[XmlElement("certificatePassword", DataType = "string")]
		public string CertificatePassword { get; set; }

		[XmlElement("certificateUserName", DataType = "string")]
		public string CertificateUserName { get; set; }

		public XmlDataContract(string sSession=null, string sSenderID=null, string sRecieverID=null, string sTransactionID=null, string sTransactionType=null, bool bConfigurationUpdate=false)
		{
			_currentXDCVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).FileVersion;
			Session = sSession;
			SenderID = sSenderID;
			RecieverID = sRecieverID;
			TransactionID = sTransactionID;
			TransactionType = sTransactionType;
			ConfigurationUpdate = bConfigurationUpdate;
		}

		/// <summary>
		/// Gives XmlSerializer a parameterless constructor, so loaded envelopes also know the local
		/// version.
		/// </summary>
		XmlDataContract()
		{
			_currentXDCVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).FileVersion;
		}

		public static XmlDataContract Load(string sXDCString)
		{
			// Null or empty input yields null, while malformed XML makes Deserialize throw.
			if (string.IsNullOrEmpty(sXDCString)) return null;

			var serialiser = new XmlSerializer(typeof (XmlDataContract));
			using (var reader = new StringReader(sXDCString))
				return serialiser.Deserialize(reader) as XmlDataContract;
		}

		public string ToXDCString()
		{
			// Overwrites any loaded version, so a re-serialized envelope always carries this
			// side's version.
			XDCMessageVersion = LocalXDCVersion;

			var serialiser = new XmlSerializer(typeof (XmlDataContract));
			using (var writer = new StringWriter())
			{
				var ns = new XmlSerializerNamespaces();
				// Mapping the empty prefix to the empty namespace keeps the xsi and xsd
				// declarations off the root element.
				ns.Add("", "");
				serialiser.Serialize(writer, this, ns);
				return writer.ToString();
			}
		}

		/// <summary>
		/// Encodes as UTF-8, and BytesToString reverses it.
		/// </summary>
		static byte[] StringToBytes(string input)
		{
			return new System.Text.UTF8Encoding().GetBytes(input);
		}

		static string BytesToString(byte[] input)
		{
			return new System.Text.UTF8Encoding().GetString(input);
		}
	}
}
