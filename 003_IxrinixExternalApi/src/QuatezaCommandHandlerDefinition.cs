namespace IxrinixExternalApi
{
    /// <summary>
    /// One command of the external control protocol: the handler that runs it and the number of
    /// arguments it needs before it is called.
    /// </summary>
    public class QuatezaCommandHandlerDefinition
    {
        public QuatezaCommandHandler Handler { get; private set; }

        /// <summary>
        /// A command sent with fewer arguments gets InvalidArgCount and its handler is not called.
        /// </summary>
        public int MinimumArgCount { get; private set; }

        public QuatezaCommandHandlerDefinition(QuatezaCommandHandler handler, int minimumArgCount)
        {
            Handler = handler;
            MinimumArgCount = minimumArgCount;
        }
    }
}
