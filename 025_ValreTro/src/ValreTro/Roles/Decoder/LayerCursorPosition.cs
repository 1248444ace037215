namespace ValreTro.Roles.Decoder
{
    /// <summary>
    /// Where the cursor pointer is drawn on a decoder layer (CursorState.CursorPointer). No caller
    /// names a member; None is the value a new state starts with, and a data contract member needs
    /// a named value to serialize.
    /// </summary>
    public enum LayerCursorPosition
    {
        None,
    }
}
