namespace BLECommServer
{
    /// <summary>
    /// Limits shared across the server.
    /// </summary>
    static class Constants
    {
        /// <summary>
        /// The number of times we will try to read/write to the chars
        /// </summary>
        public const int numRWRetries = 3;

    }
}
