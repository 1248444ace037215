namespace Calrevel.Quateza.ScreenProjector.Messaging
{
    /// <summary>
    /// Messaging versions a client names in its connection request.
    /// </summary>
    public static class MessagingVersions
    {
        public const string Messaging3_0 = "3.0";
    }
}
