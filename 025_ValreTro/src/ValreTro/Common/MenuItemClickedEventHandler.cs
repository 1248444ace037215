namespace ValreTro.Common
{
    public delegate void MenuItemClickedEventHandler(object sender, MenuItemClickedEventArgs e);
}
