/*
 * Reads one server packet through Response.FromNetworkStream2 and picks the Response subclass that
 * matches it. Routing checks the channel first, then the licence flag, then the share control PDU
 * type. For data PDUs it also checks the share data type read from the next header. Each subclass
 * then continues reading from the shared PduMemoryStream. A disconnect or an unrecognised type
 * yields null, and the plain-notify logon info type throws MissingMemberException.
 */
using System;
using System.Net.Sockets;

namespace FENVAVEL.Inputs.NetworkProjector.Response
{
    public class ResponseFactory
    {
        public static Response Create(byte version, NetworkStream ns, ushort ioChannelId, RC4 rc4, byte[] clientDecryptKey128, byte[] macKey128, int clientDecryptCheckSumUseCount, ref bool isDisconnect)
        {
            Response baseResponse = Response.FromNetworkStream2(version, ns, ioChannelId, rc4, clientDecryptKey128, macKey128, clientDecryptCheckSumUseCount, ref isDisconnect);
            if (isDisconnect)
            {
                return null;
            }

            // The channel is tested before the licence flag, so any channel other than ioChannelId
            // becomes a VirtualChannelPDU, even when the licence flag is set.
            if (baseResponse.DomainMCSPDUChannelId != ioChannelId)
            {
                return VirtualChannelPDU.FromResponse(baseResponse);
            }

            if (baseResponse.IsLicensePacket())//license packet
            {
                return LicenseErrorPDU.FromResponse(baseResponse);
            }

            // ShareControlPDUType is filled only for non-licence packets on the I/O channel, and
            // both earlier checks guarantee that case here.
            if (baseResponse.ShareControlPDUType == (ushort) ShareControlHeaderPDUs.PDUTYPE_DEMANDACTIVEPDU)
            {
                return DemandActivePDU.FromResponse(baseResponse);
            }
            else if (baseResponse.ShareControlPDUType == (ushort) ShareControlHeaderPDUs.PDUTYPE_DATAPDU)
            {
                // Advances past the 12-byte share data header, so the switch can use
                // ShareDataPDUType2 and the subclasses start at the PDU body.
                Response.ReadShareDataHeaderPDU(baseResponse);

                switch (baseResponse.ShareDataPDUType2)
                {
                    case (byte)ShareDataHeaderPDUType2.PDUTYPE2_CONTROL:
                        //Message Based on Flags
                        switch (LittleEndian.ReadUInt16(baseResponse.PduMemoryStream))
                        {
                            case (ushort)TsControlFlags.CTRLACTION_COOPERATE:
                                return CooperateControlPDU.FromResponse(baseResponse);
                            case (ushort)TsControlFlags.CTRLACTION_GRANTED_CONTROL:
                                return GrantedControlPDU.FromResponse(baseResponse);
                            default:
                                return null;
                        }
                    case (byte)ShareDataHeaderPDUType2.PDUTYPE2_SYNCHRONIZE:
                        return SynchronizePDU.FromResponse(baseResponse);
                    case (byte)ShareDataHeaderPDUType2.PDUTYPE2_PLAY_SOUND:
                        return PlaySoundPDU.FromResponse(baseResponse);
                    case (byte)ShareDataHeaderPDUType2.PDUTYPE2_SHUTDOWN_DENIED:
                        return ShutdownRequestDeniedPDU.FromResponse(baseResponse);
                    case (byte)ShareDataHeaderPDUType2.PDUTYPE2_SAVE_SESSION_INFO:
                        // The info type word is consumed before dispatch, so the logon info
                        // parsers begin at their own first field.
                        var type = Response.ReadSaveSessionInfoType(baseResponse);
                        if (type == (uint)InfoType.INFOTYPE_LOGON_LONG)
                        {
                            return SaveSessionLogonInfoV2.FromResponse(baseResponse);
                        }
                        else if (type == (uint)InfoType.INFOTYPE_LOGON_PLAINNOTIFY)
                        {
                            // Throws instead of returning null, so callers see an exception for
                            // this info type.
                            throw new MissingMemberException();
                        }
                        else if (type == (uint)InfoType.INFOTYPE_LOGON_EXTENDED_INFO)
                        {
                            return SaveSessionLogonInfoExtended.FromResponse(baseResponse);
                        }
                        else
                        {
                            return null;
                        }
                    case (byte)ShareDataHeaderPDUType2.PDUTYPE2_FONTMAP:
                        return FontMapPDU.FromResponse(baseResponse);
                    case (byte)ShareDataHeaderPDUType2.PDUTYPE2_SET_ERROR_INFO_PDU:
                        return SetErrorInfoPDU.FromResponse(baseResponse);
                    default:
                        return null;
                }
            }
            else if (baseResponse.ShareControlPDUType == (ushort) ShareControlHeaderPDUs.PDUTYPE_DEACTIVATEALLPDU)
            {
                return DeactivateALLPDU.FromResponse(baseResponse);
            }
            else
            {
                return null;
            }
        }
    }
}
