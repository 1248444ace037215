namespace FENVAVEL.Inputs.NetworkProjector
{
    /// <summary>
    /// DomainMCSPDU choice (the top six bits of the MCS header byte) that carries server data:
    /// SendDataIndication (T.125).
    /// </summary>
    public enum PacketTypes : byte
    {
        RDP_PDU_DATA = 26,
    }
}
