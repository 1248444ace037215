/*
 * Builds WS-Discovery ProbeMatches replies that advertise a projector device at a local address
 * and a caller-given port. The address and app-sequence GUIDs fixed at construction appear
 * unchanged in every reply. The reply MessageID and MessageNumber change only when a probe with a
 * new RelatesTo value arrives, so repeated answers to the same probe carry the same MessageID and
 * number.
 */
using System;

namespace FENVAVEL.Inputs.NetworkProjector.Ixrinix
{
	public class WSDiscoveryProbeMatch
	{
		private Guid guid;

		/// <summary>
		/// Counts the distinct probes answered and is sent as the AppSequence MessageNumber.
		/// </summary>
		private int messageCount;
		public Guid ID
		{
			get
			{
				return this.guid;
			}
		}

		/// <summary>
		/// Starts empty, so a first call with an empty relatesTo keeps MessageID as Guid.Empty and
		/// MessageNumber as 0.
		/// </summary>
		private string relatesTo = string.Empty;

		private Guid addressGuid;

		private Guid appSeqGuid;

		public WSDiscoveryProbeMatch(Guid addressGuid, Guid AppSequenceGuid)
		{
			this.addressGuid = addressGuid;
			this.appSeqGuid = AppSequenceGuid;
		}

		/// <summary>
		/// Tracing probes A, then A again, then B gives MessageNumber 1, 1, 2, with one new
		/// MessageID shared by both A replies and another for B. XAddrs uses the caller's port, not
		/// a fixed one.
		/// </summary>
		public string BuildResponse(System.Net.IPAddress sender, int port, string relatesTo)
		{
			System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
			if (this.relatesTo != relatesTo)
			{
				this.messageCount++;
				this.relatesTo = relatesTo;
				this.guid = Guid.NewGuid();
			}
			stringBuilder.Append("<?xml version=\"1.0\" encoding=\"utf-8\" ?>");
			stringBuilder.Append("<soap:Envelope xmlns:soap=\"http://www.w3.org/2003/05/soap-envelope\" xmlns:wsa=\"http://schemas.xmlsoap.org/ws/2004/08/addressing\" xmlns:wsd=\"http://schemas.xmlsoap.org/ws/2005/04/discovery\" xmlns:wsdp=\"http://schemas.xmlsoap.org/ws/2006/02/devprof\" xmlns:pro=\"http://schemas.microsoft.com/windows/crp/2005/10/projector\">");
			stringBuilder.Append("<soap:Header>");
			stringBuilder.Append("<wsa:To>");
			stringBuilder.Append("http://schemas.xmlsoap.org/ws/2004/08/addressing/role/anonymous");
			stringBuilder.Append("</wsa:To>");
			stringBuilder.Append("<wsa:Action>");
			stringBuilder.Append("http://schemas.xmlsoap.org/ws/2005/04/discovery/ProbeMatches");
			stringBuilder.Append("</wsa:Action>");
			stringBuilder.Append("<wsa:MessageID>");
			stringBuilder.AppendFormat("urn:uuid:{0}", this.guid);
			stringBuilder.Append("</wsa:MessageID>");
			stringBuilder.Append("<wsa:RelatesTo>");
			stringBuilder.AppendFormat("{0}", relatesTo);
			stringBuilder.Append("</wsa:RelatesTo>");
			stringBuilder.AppendFormat("<wsd:AppSequence InstanceId=\"4\" SequenceId=\"urn:uuid:{0}\" MessageNumber=\"{1}\"></wsd:AppSequence>", this.appSeqGuid, this.messageCount);
			stringBuilder.Append("</soap:Header>");
			stringBuilder.Append("<soap:Body>");
			stringBuilder.Append("<wsd:ProbeMatches>");
			stringBuilder.Append("<wsd:ProbeMatch>");
			stringBuilder.Append("<wsa:EndpointReference>");
			stringBuilder.AppendFormat("<wsa:Address>urn:uuid:{0}</wsa:Address>", this.addressGuid);
			stringBuilder.Append("</wsa:EndpointReference>");
			stringBuilder.Append("<wsd:Types>");
			stringBuilder.Append("wsdp:Device pro:ProjectorPortType pro:ProjectorDevice");
			stringBuilder.Append("</wsd:Types>");
			stringBuilder.Append("<wsd:XAddrs>");
			stringBuilder.AppendFormat("http://{0}:{1}", Helper.GetFirstLocalIPAddress(sender, System.Net.Sockets.AddressFamily.InterNetwork).ToString(), port);
			stringBuilder.Append("</wsd:XAddrs>");
			stringBuilder.Append("<wsd:MetadataVersion>7</wsd:MetadataVersion>");
			stringBuilder.Append("</wsd:ProbeMatch>");
			stringBuilder.Append("</wsd:ProbeMatches>");
			stringBuilder.Append("</soap:Body>");
			stringBuilder.Append("</soap:Envelope>");
			return stringBuilder.ToString();
		}
	}
}
