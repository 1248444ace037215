/*
 * Shared constants and small types for the network projector input code: values for security
 * header flags, share PDU types, control actions and pointer events, a contract for handling
 * channel PDUs, and a mouse button enumeration whose members are distinct bits.
 */
using System;
using FENVAVEL.Inputs.NetworkProjector.Response;


namespace FENVAVEL.Inputs.NetworkProjector {
public static class Flags {
    /// <summary>
    /// SEC_SECURE_CHECKSUM and SEC_ENCRYPT OR together to 0x0808, the security header value written
    /// by the encrypted request PDUs.
    /// </summary>
    public const UInt16 SEC_SECURE_CHECKSUM = 0x0800;
    public const UInt16 SEC_ENCRYPT = 0x0008;
    public const UInt16 SEC_LICENSE_PKT = 0x0080;

    // General
    public const UInt16 PDUTYPE_DEMANDACTIVEPDU = 0x0011;
    public const UInt16 PDUTYPE_CONFIRMACTIVEPDU = 0x0013;
    public const UInt16 PDUTYPE_DEACTIVATEALLPDU = 0x0016;
    public const UInt16 PDUTYPE_DATAPDU = 0x0017;
    public const UInt16 PDUTYPE_SERVER_REDIR_PKT = 0x001A;
    public const Byte STREAM_LOW = 0x01;

    // PDUTYPE2_...
    public const Byte PDUTYPE2_CONTROL = 0x14;
    public const Byte PDUTYPE2_FONTLIST = 0x27;
    public const Byte PDUTYPE2_BITMAPCACHE_PERSISTENT_LIST = 0x2b;
    public const Byte PDUTYPE2_SHUTDOWN_REQUEST = 0x24;
    public const Byte PDUTYPE2_SYNCHRONIZE = 0x1F;

    // Control PDU
    public const UInt16 CTRLACTION_REQUEST_CONTROL = 0x0001;
    public const UInt16 CTRLACTION_COOPERATE = 0x0004;

    // Mouse event
    public const UInt16 PTRFLAGS_MOVE = 0x0800;
    public const UInt16 PTRFLAGS_BUTTON1 = 0x1000;
    public const UInt16 PTRFLAGS_BUTTON2 = 0x2000;
    public const UInt16 PTRFLAGS_BUTTON3 = 0x4000;
    public const UInt16 PTRFLAGS_DOWN = 0x8000;
    public const UInt16 PTRFLAGS_WHEEL_NEGATIVE = 0x0100;
    public const UInt16 PTRFLAGS_WHEEL = 0x0200;
    /// <summary>
    /// Covers the low nine bits: PTRFLAGS_WHEEL_NEGATIVE (0x0100) plus the eight-bit rotation
    /// amount below it.
    /// </summary>
    public const UInt16 WheelRotationMask = 0x01FF;
}

public interface IStaticVirtualChannel {
    void Process(VirtualChannelPDU pdu);
}

    /// <summary>
    /// Left, Middle and Right are 1, 2 and 4, so they can be ORed into one value without overlap.
    /// </summary>
    public enum MouseButtons
    {
        None = 0,
        Left = 1,
        Middle = 2,
        Right = 4,
    }
}
