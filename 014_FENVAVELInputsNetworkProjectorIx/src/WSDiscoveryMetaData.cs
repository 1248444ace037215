/*
 * Parses one incoming SOAP request and builds the reply envelopes that a projector device sends
 * back. The constructor keeps the parsed request XML and its WS-Addressing MessageID. Every
 * Create…SoapMessage method echoes that ID as RelatesTo and stamps a fresh MessageID, so an
 * instance serves replies to the single request it was built from. CreateConnectSoapMessage is the
 * only builder that changes state. It unpacks the embedded invitation, fills the RDP port, screen
 * size, session ID, auth string and signature properties, and can reject the connection through a
 * signature check. Those properties keep their default values until it has run.
 */
using System;
using System.Linq;
using System.Xml.Linq;

namespace FENVAVEL.Inputs.NetworkProjector.Ixrinix
{
	/// <summary>
	/// Names 0 through 7 pair by name with the Create…SoapMessage builders below; UKNOWN has no
	/// builder, and CreateDisconnectSoapMessage has no value of its own.
	/// </summary>
	public enum WSRequest
	{
		TransferGet = 0,
		ProjectorGetName = 1,
		ProjectorGetSecured = 2,
		GetCapabilities = 3,
		GetState = 4,
		Connect = 5,
		Subscribe = 6,
		UnSubscribe = 7,
		UKNOWN = 8,
	}

	/// <summary>
	/// Holds one request; the builders can be called repeatedly, and each call yields a new
	/// MessageID.
	/// </summary>
	public class WSDiscoveryMetaData
	{
		/// <summary>
		/// MessageID of the request, copied into every reply's RelatesTo; it stays null when the
		/// payload was null or had no MessageID, and AppendFormat then writes an empty RelatesTo
		/// element.
		/// </summary>
		private string relatesTo;

		/// <summary>
		/// Parsed request payload; null when HTTPHelper.GetXMLPayload returned null, in which case
		/// Connect and Subscribe skip all request parsing and still answer.
		/// </summary>
		private XDocument xmlDoc;

		/// <summary>
		/// Device endpoint identity, written as the Host address in the transfer metadata and as
		/// the subscription Identifier.
		/// </summary>
		private Guid addressGuid;

		/// <summary>
		/// Set only by CreateConnectSoapMessage from the first L element's P attribute; 0 until
		/// then.
		/// </summary>
		private int rdpPort;
		public int RDPPort
		{
			get
			{
				return rdpPort;
			}
		}

		/// <summary>
		/// Value of the A element's ID attribute from the invitation; null until
		/// CreateConnectSoapMessage runs.
		/// </summary>
		private string authString;
		public string AuthString
		{
			get
			{
				return authString;
			}
		}

		/// <summary>
		/// Parsed from the first Resolution element's Height attribute by CreateConnectSoapMessage;
		/// 0 before that.
		/// </summary>
		private int height;
		public int ScreenHeight
		{
			get
			{
				return height;
			}
		}

		/// <summary>
		/// Parsed from the first Resolution element's Width attribute by CreateConnectSoapMessage;
		/// 0 before that.
		/// </summary>
		private int width;
		public int ScreenWidth
		{
			get
			{
				return width;
			}
		}

		/// <summary>
		/// Parsed with uint.Parse from the first T element's SID attribute, so a negative or
		/// non-numeric value throws instead of being stored.
		/// </summary>
		private uint sessionID;
		public uint SessionID
		{
			get
			{
				return sessionID;
			}
		}

		/// <summary>
		/// Inner XML of the invitation's Signature element; set only when the invitation is marked
		/// secured, otherwise it stays null.
		/// </summary>
		private string connectionStringSignature;
		public string ConnectionStringSignature
		{
			get
			{
				return connectionStringSignature;
			}
		}

		/// <summary>
		/// Parses the request once so every builder can reuse it. SingleOrDefault throws
		/// InvalidOperationException if the payload holds more than one MessageID, and the catch
		/// passes any exception on unchanged.
		/// </summary>
		public WSDiscoveryMetaData(string requestString, Guid addressGuid)
		{
			this.addressGuid = addressGuid;
			try
			{
				this.xmlDoc = HTTPHelper.GetXMLPayload(requestString);
				if (this.xmlDoc != null)
				{
					XNamespace xNamespace = "http://schemas.xmlsoap.org/ws/2004/08/addressing";
					this.relatesTo = (from x in this.xmlDoc.Descendants(xNamespace + "MessageID")
					select x.Value).SingleOrDefault();
				}
			}
			catch (Exception)
			{
				throw;
			}
		}

		/// <summary>
		/// Builds the WS-Transfer GetResponse that describes this device. It has a ThisDevice
		/// section named after the local machine, a ThisModel section with fixed placeholder
		/// values, and a Relationship section that names the host by addressGuid and the hosted
		/// projector service by URL.
		/// </summary>
		public string CreateGetTransferSoapMessage(System.Net.IPAddress sender)
		{
			System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
			stringBuilder.Append("<?xml version=\"1.0\" encoding=\"utf-8\" ?>");
			stringBuilder.Append("<soap:Envelope xmlns:soap=\"http://www.w3.org/2003/05/soap-envelope\" xmlns:wsa=\"http://schemas.xmlsoap.org/ws/2004/08/addressing\" xmlns:wsx=\"http://schemas.xmlsoap.org/ws/2004/09/mex\" xmlns:wsdp=\"http://schemas.xmlsoap.org/ws/2006/02/devprof\" xmlns:pro=\"http://schemas.microsoft.com/windows/crp/2005/10/projector\">");
			stringBuilder.Append("<soap:Header>");
			stringBuilder.Append("<wsa:To>http://schemas.xmlsoap.org/ws/2004/08/addressing/role/anonymous</wsa:To>");
			stringBuilder.Append("<wsa:Action>http://schemas.xmlsoap.org/ws/2004/09/transfer/GetResponse</wsa:Action>");
			// Each reply gets a new MessageID, while RelatesTo ties it to the request it answers.
			stringBuilder.AppendFormat("<wsa:MessageID>urn:uuid:{0}</wsa:MessageID>", Guid.NewGuid());
			stringBuilder.AppendFormat("<wsa:RelatesTo>{0}</wsa:RelatesTo>", this.relatesTo);
			stringBuilder.Append("</soap:Header>");
			stringBuilder.Append("<soap:Body>");
			stringBuilder.Append("<wsx:Metadata>");
			stringBuilder.Append("<wsx:MetadataSection Dialect=\"http://schemas.xmlsoap.org/ws/2006/02/devprof/ThisDevice\">");
			stringBuilder.Append("<wsdp:ThisDevice>");
			// For a machine named PC1 the friendly name becomes "PC1 [Ixrinix]".
			stringBuilder.AppendFormat("<wsdp:FriendlyName>{0} [Ixrinix]</wsdp:FriendlyName>", Environment.MachineName);
			stringBuilder.Append("<wsdp:FirmwareVersion>1.0</wsdp:FirmwareVersion>");
			stringBuilder.Append("<wsdp:SerialNumber>0</wsdp:SerialNumber>");
			stringBuilder.Append("</wsdp:ThisDevice>");
			stringBuilder.Append("</wsx:MetadataSection>");
			stringBuilder.Append("<wsx:MetadataSection Dialect=\"http://schemas.xmlsoap.org/ws/2006/02/devprof/ThisModel\">");
			stringBuilder.Append("<wsdp:ThisModel>");
			stringBuilder.Append("<wsdp:Manufacturer>Manufacturer</wsdp:Manufacturer>");
			stringBuilder.Append("<wsdp:ManufacturerUrl>ManufacturerUrl</wsdp:ManufacturerUrl>");
			stringBuilder.Append("<wsdp:ModelName>Network Projector</wsdp:ModelName>");
			stringBuilder.Append("<wsdp:ModelNumber>0</wsdp:ModelNumber>");
			stringBuilder.Append("<wsdp:ModelUrl>ModelUrl</wsdp:ModelUrl>");
			stringBuilder.Append("<wsdp:PresentationUrl>PresentationUrl</wsdp:PresentationUrl>");
			stringBuilder.Append("</wsdp:ThisModel>");
			stringBuilder.Append("</wsx:MetadataSection>");
			stringBuilder.Append("<wsx:MetadataSection Dialect=\"http://schemas.xmlsoap.org/ws/2006/02/devprof/Relationship\">");
			stringBuilder.Append("<wsdp:Relationship Type=\"http://schemas.xmlsoap.org/ws/2006/02/devprof/host\">");
			stringBuilder.Append("<wsdp:Host>");
			stringBuilder.Append("<wsa:EndpointReference>");
			stringBuilder.AppendFormat("<wsa:Address>urn:uuid:{0}</wsa:Address>", this.addressGuid);
			stringBuilder.Append("</wsa:EndpointReference>");
			stringBuilder.Append("<wsdp:Types>pro:ProjectorDevice</wsdp:Types>");
			stringBuilder.Append("<wsdp:ServiceId>http://www.microsoft.com/windows/crp/2005/10/projectordevice</wsdp:ServiceId>");
			stringBuilder.Append("</wsdp:Host>");
			stringBuilder.Append("<wsdp:Hosted>");
			stringBuilder.Append("<wsa:EndpointReference>");
			stringBuilder.Append("<wsa:Address>");
			stringBuilder.AppendFormat("http://{0}:{1}", Helper.GetFirstLocalIPAddress(sender, System.Net.Sockets.AddressFamily.InterNetwork).ToString(), 8888);
			stringBuilder.Append("</wsa:Address>");
			stringBuilder.Append("</wsa:EndpointReference>");
			stringBuilder.Append("<wsdp:Types>pro:ProjectorPortType</wsdp:Types>");
			stringBuilder.Append("<wsdp:ServiceId>http://www.microsoft.com/windows/crp/2005/10/projector</wsdp:ServiceId>");
			stringBuilder.Append("</wsdp:Hosted>");
			stringBuilder.Append("</wsdp:Relationship>");
			stringBuilder.Append("</wsx:MetadataSection>");
			stringBuilder.Append("</wsx:Metadata>");
			stringBuilder.Append("</soap:Body>");
			stringBuilder.Append("</soap:Envelope>");
			return stringBuilder.ToString();
		}

		/// <summary>
		/// Answers GetName with the given display name plus the " [Ixrinix]" suffix; a null
		/// displayName leaves only the suffix after a space.
		/// </summary>
		public string CreateGetNameSoapMessage(string displayName)
		{
			System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
			stringBuilder.Append("<?xml version=\"1.0\" encoding=\"utf-8\" ?>");
			stringBuilder.Append("<soap:Envelope xmlns:soap=\"http://www.w3.org/2003/05/soap-envelope\" xmlns:wsa=\"http://schemas.xmlsoap.org/ws/2004/08/addressing\" xmlns:pro=\"http://schemas.microsoft.com/windows/crp/2005/10/projector\">");
			stringBuilder.Append("<soap:Header>");
			stringBuilder.Append("<wsa:To>http://schemas.xmlsoap.org/ws/2004/08/addressing/role/anonymous</wsa:To>");
			stringBuilder.Append("<wsa:Action>http://schemas.microsoft.com/windows/crp/2005/10/projector/GetName</wsa:Action>");
			stringBuilder.AppendFormat("<wsa:MessageID>urn:uuid:{0}</wsa:MessageID>", Guid.NewGuid());
			stringBuilder.AppendFormat("<wsa:RelatesTo>{0}</wsa:RelatesTo>", this.relatesTo);
			stringBuilder.Append("</soap:Header>");
			stringBuilder.Append("<soap:Body>");
			stringBuilder.AppendFormat("<pro:GetNameResponse>{0} [Ixrinix]</pro:GetNameResponse>", displayName);
			stringBuilder.Append("</soap:Body>");
			stringBuilder.Append("</soap:Envelope>");
			return stringBuilder.ToString();
		}

		/// <summary>
		/// Reports only whether a password is set, never the password itself: null or "" gives 0,
		/// and any other value gives 1.
		/// </summary>
		public string CreateGetSecuredSoapMessage(string password)
		{
			System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
			stringBuilder.Append("<?xml version=\"1.0\" encoding=\"utf-8\" ?>");
			stringBuilder.Append("<soap:Envelope xmlns:soap=\"http://www.w3.org/2003/05/soap-envelope\" xmlns:wsa=\"http://schemas.xmlsoap.org/ws/2004/08/addressing\" xmlns:pro=\"http://schemas.microsoft.com/windows/crp/2005/10/projector\">");
			stringBuilder.Append("<soap:Header>");
			stringBuilder.Append("<wsa:To>http://schemas.xmlsoap.org/ws/2004/08/addressing/role/anonymous</wsa:To>");
			stringBuilder.Append("<wsa:Action>http://schemas.microsoft.com/windows/crp/2005/10/projector/GetSecured</wsa:Action>");
			stringBuilder.AppendFormat("<wsa:MessageID>urn:uuid:{0}</wsa:MessageID>", Guid.NewGuid());
			stringBuilder.AppendFormat("<wsa:RelatesTo>{0}</wsa:RelatesTo>", this.relatesTo);
			stringBuilder.Append("</soap:Header>");
			stringBuilder.Append("<soap:Body>");
			stringBuilder.AppendFormat("<pro:GetSecuredResponse>{0}</pro:GetSecuredResponse>", string.IsNullOrEmpty(password) ? "0" : "1");
			stringBuilder.Append("</soap:Body>");
			stringBuilder.Append("</soap:Envelope>");
			return stringBuilder.ToString();
		}

		/// <summary>
		/// Returns a fixed capability set of 1920x1080 at 24-bit colour with scaling disallowed;
		/// the inner Capabilities XML is entity-escaped, so it travels as the element's text rather
		/// than as child elements.
		/// </summary>
		public string CreateGetCapbilitiesSoapMessage()
		{
			System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
			stringBuilder.Append("<?xml version=\"1.0\" encoding=\"utf-8\" ?>");
			stringBuilder.Append("<soap:Envelope xmlns:soap=\"http://www.w3.org/2003/05/soap-envelope\" xmlns:wsa=\"http://schemas.xmlsoap.org/ws/2004/08/addressing\" xmlns:pro=\"http://schemas.microsoft.com/windows/crp/2005/10/projector\">");
			stringBuilder.Append("<soap:Header>");
			stringBuilder.Append("<wsa:To>http://schemas.xmlsoap.org/ws/2004/08/addressing/role/anonymous</wsa:To>");
			stringBuilder.Append("<wsa:Action>http://schemas.microsoft.com/windows/crp/2005/10/projector/GetCapabilities</wsa:Action>");
			stringBuilder.AppendFormat("<wsa:MessageID>urn:uuid:{0}</wsa:MessageID>", Guid.NewGuid());
			stringBuilder.AppendFormat("<wsa:RelatesTo>{0}</wsa:RelatesTo>", this.relatesTo);
			stringBuilder.Append("</soap:Header>");
			stringBuilder.Append("<soap:Body>");
			stringBuilder.Append("<pro:GetCapabilitiesResponse>&lt;Capabilities&gt;&lt;Display&gt;&lt;Resolution width=\"1920\" height=\"1080\" colordepth=\"24\"/&gt;&lt;Scaling allowed=\"false\"/&gt;&lt;/Display&gt;&lt;/Capabilities&gt;</pro:GetCapabilitiesResponse>");
			stringBuilder.Append("</soap:Body>");
			stringBuilder.Append("</soap:Envelope>");
			return stringBuilder.ToString();
		}

		/// <summary>
		/// Always reports state 0; no stored field affects the reply.
		/// </summary>
		public string CreateGetStateSoapMessage()
		{
			System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
			stringBuilder.Append("<?xml version=\"1.0\" encoding=\"utf-8\" ?>");
			stringBuilder.Append("<soap:Envelope xmlns:soap=\"http://www.w3.org/2003/05/soap-envelope\" xmlns:wsa=\"http://schemas.xmlsoap.org/ws/2004/08/addressing\" xmlns:pro=\"http://schemas.microsoft.com/windows/crp/2005/10/projector\">");
			stringBuilder.Append("<soap:Header>");
			stringBuilder.Append("<wsa:To>http://schemas.xmlsoap.org/ws/2004/08/addressing/role/anonymous</wsa:To>");
			stringBuilder.Append("<wsa:Action>http://schemas.microsoft.com/windows/crp/2005/10/projector/GetState</wsa:Action>");
			stringBuilder.AppendFormat("<wsa:MessageID>urn:uuid:{0}</wsa:MessageID>", Guid.NewGuid());
			stringBuilder.AppendFormat("<wsa:RelatesTo>{0}</wsa:RelatesTo>", this.relatesTo);
			stringBuilder.Append("</soap:Header>");
			stringBuilder.Append("<soap:Body>");
			stringBuilder.Append("<pro:GetStateResponse>0</pro:GetStateResponse>");
			stringBuilder.Append("</soap:Body>");
			stringBuilder.Append("</soap:Envelope>");
			return stringBuilder.ToString();
		}

		/// <summary>
		/// Reads a Connect request and returns its response. The request's invitation element holds
		/// encoded XML; its Ticket, its optional Signature and the attributes on its A, T, L and
		/// Resolution elements are read into this object's properties. When the invitation is
		/// secured and a verifier is given, the Ticket and password are checked against the
		/// Signature, and a SecurityException stops the reply. With no parsed request, all of this
		/// is skipped and only the response is built.
		/// </summary>
		public string CreateConnectSoapMessage(ValreTro.Crypto.MileTor.RDPSecuredInvitationHash signatureVerifier, string password)
		{
			if (this.xmlDoc != null)
			{
				XNamespace xNamespace = "http://schemas.microsoft.com/windows/crp/2005/10/projector";
				// invitation, presentationName and presenterName are looked up in the projector
				// namespace; SingleOrDefault throws if any of them appears more than once.
				string invitation = (from x in this.xmlDoc.Descendants(xNamespace + "invitation")
				select x.Value).SingleOrDefault();
				string presentationName = (from x in this.xmlDoc.Descendants(xNamespace + "presentationName")
				select x.Value).SingleOrDefault();
				string presenterName = (from x in this.xmlDoc.Descendants(xNamespace + "presenterName")
				select x.Value).SingleOrDefault();
				// The decoded invitation text still holds &quot;, &lt; and &gt; entities and NUL
				// characters; turning those entities back into characters and dropping the NULs
				// gives markup that XDocument.Parse accepts, and any other entity text is left as
				// it is.
				XDocument xDocument = XDocument.Parse(Helper.DecodeFrom64(invitation).Replace("&quot;", "\"").Replace("&lt;", "<").Replace("&gt;", ">")
					.Replace("\0", string.Empty));
				// Secured is compared case-insensitively against "true": "True" gives true, while
				// "1" or "yes" gives false. A CRPInvitation element with a Secured attribute must
				// exist, or the .Value access throws NullReferenceException.
				bool isSecured = (from x in xDocument.Descendants("CRPInvitation")
				select x.Attribute("Secured")).SingleOrDefault().Value.ToLower() == "true";
				// Ticket must sit directly under the root. ReadInnerXml after MoveToContent
				// returns its content as markup, not just text, and TrimEnd with an empty array
				// strips trailing whitespace.
				System.Xml.XmlReader xmlReader = xDocument.Root.Element("Ticket").CreateReader();
				xmlReader.MoveToContent();
				string ticketValue = xmlReader.ReadInnerXml().TrimEnd(new char[0]);
				if (isSecured)
				{
					// Signature is read the same way as Ticket; its inner XML becomes
					// ConnectionStringSignature and is traced upper-cased at debug level.
					xmlReader = xDocument.Root.Element("Signature").CreateReader();
					xmlReader.MoveToContent();
					this.connectionStringSignature = xmlReader.ReadInnerXml().TrimEnd(new char[0]);
					FENVAVEL.Logging.TraceQueue.TraceOld(this, FENVAVEL.Logging.TracingLevel.TRC_DEBUG9, "{0}", new object[]
					{
						this.connectionStringSignature.ToUpper()
					});
				}
				// A may appear at most once because of SingleOrDefault, while T, L and Resolution
				// may repeat and only the first is used. A missing element or attribute leaves a
				// null XAttribute, and the parsing below then throws.
				XAttribute authAttribute = (from x in xDocument.Descendants("A")
				select x.Attribute("ID")).SingleOrDefault();
				XAttribute sessionAttribute = (from x in xDocument.Descendants("T")
				select x.Attribute("SID")).FirstOrDefault();
				XAttribute portAttribute = (from x in xDocument.Descendants("L")
				select x.Attribute("P")).FirstOrDefault();
				XAttribute widthAttribute = (from x in xDocument.Descendants("Resolution")
				select x.Attribute("Width")).FirstOrDefault();
				XAttribute heightAttribute = (from x in xDocument.Descendants("Resolution")
				select x.Attribute("Height")).FirstOrDefault();
				// int.Parse uses the current culture and throws FormatException on non-numeric
				// text; for example, P="5000" gives RDPPort 5000. These fields are set before the
				// signature check, so they keep the parsed values even when the password is
				// rejected.
				this.rdpPort = int.Parse(portAttribute.Value);
				this.height = int.Parse(heightAttribute.Value);
				this.width = int.Parse(widthAttribute.Value);
				this.sessionID = uint.Parse(sessionAttribute.Value);
				this.authString = authAttribute.Value;
				// Verification runs only for a secured invitation with a verifier; an unsecured
				// invitation or a null verifier accepts any password. In the verified case the
				// password must be non-null, because Encoding.GetBytes throws on null.
				if (isSecured && signatureVerifier != null)
				{
					// Ticket and password are passed as UTF-16LE, two bytes per char, so a 6-char
					// password is 12 bytes; the signature is passed as ASCII, one byte per char.
					byte[] ticketBytes = System.Text.Encoding.Unicode.GetBytes(ticketValue);
					byte[] passwordBytes = System.Text.Encoding.Unicode.GetBytes(password);
					byte[] signatureBytes = System.Text.Encoding.ASCII.GetBytes(this.connectionStringSignature);
					// Pinning keeps each array at a fixed address while IsSignatureValid reads it
					// through the raw pointers, each paired with its byte length.
					System.Runtime.InteropServices.GCHandle ticketHandle = System.Runtime.InteropServices.GCHandle.Alloc(ticketBytes, System.Runtime.InteropServices.GCHandleType.Pinned);
					System.Runtime.InteropServices.GCHandle passwordHandle = System.Runtime.InteropServices.GCHandle.Alloc(passwordBytes, System.Runtime.InteropServices.GCHandleType.Pinned);
					System.Runtime.InteropServices.GCHandle signatureHandle = System.Runtime.InteropServices.GCHandle.Alloc(signatureBytes, System.Runtime.InteropServices.GCHandleType.Pinned);
					bool signatureValid = signatureVerifier.IsSignatureValid(ticketHandle.AddrOfPinnedObject(), ticketBytes.Length, passwordHandle.AddrOfPinnedObject(), passwordBytes.Length, signatureHandle.AddrOfPinnedObject(), signatureBytes.Length);
					FENVAVEL.Logging.TraceQueue.TraceOld(this, FENVAVEL.Logging.TracingLevel.TRC_DEBUG9, signatureValid ? "Password valid" : "Password invalid", new object[0]);
					// The handles are freed before the result is acted on, so the arrays are
					// unpinned whether the check passed or failed.
					if (passwordHandle.IsAllocated)
					{
						passwordHandle.Free();
					}
					if (ticketHandle.IsAllocated)
					{
						ticketHandle.Free();
					}
					if (signatureHandle.IsAllocated)
					{
						signatureHandle.Free();
					}
					// A failed check throws SecurityException, and no response envelope is built.
					if (!signatureValid)
					{
						throw new System.Security.SecurityException("Password invalid");
					}
				}
			}
			System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
			stringBuilder.Append("<?xml version=\"1.0\" encoding=\"utf-8\" ?>");
			stringBuilder.Append("<soap:Envelope xmlns:soap=\"http://www.w3.org/2003/05/soap-envelope\" xmlns:wsa=\"http://schemas.xmlsoap.org/ws/2004/08/addressing\" xmlns:pro=\"http://schemas.microsoft.com/windows/crp/2005/10/projector\">");
			stringBuilder.Append("<soap:Header>");
			stringBuilder.Append("<wsa:To>http://schemas.xmlsoap.org/ws/2004/08/addressing/role/anonymous</wsa:To>");
			stringBuilder.Append("<wsa:Action>http://schemas.microsoft.com/windows/crp/2005/10/projector/GetState</wsa:Action>");
			stringBuilder.AppendFormat("<wsa:MessageID>urn:uuid:{0}</wsa:MessageID>", Guid.NewGuid());
			stringBuilder.AppendFormat("<wsa:RelatesTo>{0}</wsa:RelatesTo>", this.relatesTo);
			stringBuilder.Append("</soap:Header>");
			stringBuilder.Append("<soap:Body>");
			// The ConnectResponse body is a fresh GUID on every call.
			stringBuilder.AppendFormat("<pro:ConnectResponse>{0}</pro:ConnectResponse>", Guid.NewGuid());
			stringBuilder.Append("</soap:Body>");
			stringBuilder.Append("</soap:Envelope>");
			return stringBuilder.ToString();
		}

		/// <summary>
		/// Builds a SOAP Fault reply with the addressing fault action, code ConnectFault and a
		/// fixed reason text; it reads nothing from the request except the stored MessageID.
		/// </summary>
		public string CreateDisconnectSoapMessage()
		{
			System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
			stringBuilder.Append("<?xml version=\"1.0\" encoding=\"utf-8\" ?>");
			stringBuilder.Append("<soap:Envelope xmlns:soap=\"http://www.w3.org/2003/05/soap-envelope\" xmlns:wsa=\"http://schemas.xmlsoap.org/ws/2004/08/addressing\" xmlns:pro=\"http://schemas.microsoft.com/windows/crp/2005/10/projector\">");
			stringBuilder.Append("<soap:Header>");
			stringBuilder.Append("<wsa:To>http://schemas.xmlsoap.org/ws/2004/08/addressing/role/anonymous</wsa:To>");
			stringBuilder.Append("<wsa:Action>http://schemas.xmlsoap.org/ws/2004/08/addressing/fault</wsa:Action>");
			stringBuilder.AppendFormat("<wsa:MessageID>urn:uuid:{0}</wsa:MessageID>", Guid.NewGuid());
			stringBuilder.AppendFormat("<wsa:RelatesTo>{0}</wsa:RelatesTo>", this.relatesTo);
			stringBuilder.Append("</soap:Header>");
			stringBuilder.Append("<soap:Body>");
			stringBuilder.Append("<soap:Fault> <soap:Code><soap:Value>proj:ConnectFault</soap:Value></soap:Code><soap:Reason><soap:Text>Far side disconnected, or too many inputs</soap:Text></soap:Reason></soap:Fault>");
			stringBuilder.Append("</soap:Body>");
			stringBuilder.Append("</soap:Envelope>");
			return stringBuilder.ToString();
		}

		public string CreateSubscribeSoapMessage(System.Net.IPAddress sender)
		{
			string endToAddress = string.Empty;
			string endToIdentifier = string.Empty;
			string deliveryAddress = string.Empty;
			string deliveryIdentifier = string.Empty;
			if (this.xmlDoc != null)
			{
				XNamespace xNamespace = "http://schemas.xmlsoap.org/ws/2004/08/addressing";
				XNamespace eventingNamespace = "http://schemas.xmlsoap.org/ws/2004/08/eventing";
				// The EndTo and Delivery addresses and identifiers are read only when a request
				// was parsed; each lookup throws if its element appears more than once.
				endToAddress = (from x in this.xmlDoc.Descendants(eventingNamespace + "EndTo").Descendants(xNamespace + "Address")
				select x.Value).SingleOrDefault();
				endToIdentifier = (from x in this.xmlDoc.Descendants(eventingNamespace + "EndTo").Descendants(eventingNamespace + "Identifier")
				select x.Value).SingleOrDefault();
				deliveryAddress = (from x in this.xmlDoc.Descendants(eventingNamespace + "Delivery").Descendants(xNamespace + "Address")
				select x.Value).SingleOrDefault();
				deliveryIdentifier = (from x in this.xmlDoc.Descendants(eventingNamespace + "Delivery").Descendants(eventingNamespace + "Identifier")
				select x.Value).SingleOrDefault();
			}
			System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
			stringBuilder.Append("<?xml version=\"1.0\" encoding=\"utf-8\" ?>");
			stringBuilder.Append("<soap:Envelope xmlns:soap=\"http://www.w3.org/2003/05/soap-envelope\" xmlns:wsa=\"http://schemas.xmlsoap.org/ws/2004/08/addressing\" xmlns:wse=\"http://schemas.xmlsoap.org/ws/2004/08/eventing\">");
			stringBuilder.Append("<soap:Header>");
			stringBuilder.Append("<wsa:To>http://schemas.xmlsoap.org/ws/2004/08/addressing/role/anonymous</wsa:To>");
			stringBuilder.Append("<wsa:Action>http://schemas.xmlsoap.org/ws/2004/08/eventing/SubscribeResponse</wsa:Action>");
			stringBuilder.AppendFormat("<wsa:MessageID>urn:uuid:{0}</wsa:MessageID>", Guid.NewGuid());
			stringBuilder.AppendFormat("<wsa:RelatesTo>{0}</wsa:RelatesTo>", this.relatesTo);
			stringBuilder.Append("</soap:Header>");
			stringBuilder.Append("<soap:Body>");
			stringBuilder.Append("<wse:SubscribeResponse>");
			stringBuilder.Append("<wse:SubscriptionManager>");
			stringBuilder.Append("<wsa:Address>");
			stringBuilder.AppendFormat("http://{0}:{1}", Helper.GetFirstLocalIPAddress(sender, System.Net.Sockets.AddressFamily.InterNetwork).ToString(), 8888);
			stringBuilder.Append("</wsa:Address>");
			stringBuilder.Append("<wsa:ReferenceParameters>");
			stringBuilder.AppendFormat("<wse:Identifier>{0}</wse:Identifier>", this.addressGuid);
			stringBuilder.Append("</wsa:ReferenceParameters>");
			stringBuilder.Append("</wse:SubscriptionManager>");
			// The expiry is a fixed string, not derived from anything in the request.
			stringBuilder.Append("<wse:Expires>P1DT2H</wse:Expires>");
			stringBuilder.Append("</wse:SubscribeResponse>");
			stringBuilder.Append("</soap:Body>");
			stringBuilder.Append("</soap:Envelope>");
			return stringBuilder.ToString();
		}

		/// <summary>
		/// Acknowledges Unsubscribe with an empty body; only the header's RelatesTo ties the reply
		/// to the request.
		/// </summary>
		public string CreateUnSubscribeSoapMessage()
		{
			System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
			stringBuilder.Append("<?xml version=\"1.0\" encoding=\"utf-8\" ?>");
			stringBuilder.Append("<soap:Envelope xmlns:soap=\"http://www.w3.org/2003/05/soap-envelope\" xmlns:wsa=\"http://schemas.xmlsoap.org/ws/2004/08/addressing\" >");
			stringBuilder.Append("<soap:Header>");
			stringBuilder.Append("<wsa:To>http://schemas.xmlsoap.org/ws/2004/08/addressing/role/anonymous</wsa:To>");
			stringBuilder.Append("<wsa:Action>http://schemas.xmlsoap.org/ws/2004/08/eventing/UnsubscribeResponse</wsa:Action>");
			stringBuilder.AppendFormat("<wsa:MessageID>urn:uuid:{0}</wsa:MessageID>", Guid.NewGuid());
			stringBuilder.AppendFormat("<wsa:RelatesTo>{0}</wsa:RelatesTo>", this.relatesTo);
			stringBuilder.Append("</soap:Header>");
			stringBuilder.Append("<soap:Body />");
			stringBuilder.Append("</soap:Envelope>");
			return stringBuilder.ToString();
		}
	}
}
