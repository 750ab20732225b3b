using GarleVik.zmq;

namespace ZenveRa.NamedPipes
{
    /// <summary>
    /// Carries one pipe message as a type tag plus a raw string body; no parsing or checks are done
    /// here.
    /// </summary>
    public class MessagePipe
    {
        private MessageType messageType;
        private string content;

        public string Content
        {
            get => content;
            set => content = value;
        }

        public MessageType MessageType
        {
            get => messageType;
            set => messageType = value;
        }
    }
}
