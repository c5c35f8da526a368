namespace CanCommon
{
    public interface ICanChannel
    {
        /// <summary>
        /// Reads one frame and returns its byte count, &lt;= 0 on failure; timedOut is set when the
        /// receive timeout passed with no frame.
        /// </summary>
        int Receive(byte[] buffer, out bool timedOut);
    }
}
