/*
 * Plain holder that pairs a pipe message's content string with its message type, with no logic.
 */
namespace GarleVik.zmq
{
    public class MessagePipeSupervisor
    {
        PipeOutputMessageType messageType;
        string content;
        public string Content { get { return content; } set { content = value; } }
        public PipeOutputMessageType MessageType { get { return messageType; } set { messageType=value; } }
    }
}
