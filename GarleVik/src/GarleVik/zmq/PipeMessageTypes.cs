namespace GarleVik.zmq
{
    /// <summary>
    /// Kinds of message the supervisor pipe carries, as numbers in the peer's JSON; the names are
    /// the peer's and not in this program.
    /// </summary>
    public enum PipeOutputMessageType
    {
    }

    public enum MessageType
    {
    }

    public delegate void OnMessage(string content);
}
