namespace ValreTro.Common
{
    /// <summary>
    /// The handler fills e.Menu with the submenu to open.
    /// </summary>
    public delegate void OpenMenuEventHandler(object sender, OpenMenuEventArgs e);
}
