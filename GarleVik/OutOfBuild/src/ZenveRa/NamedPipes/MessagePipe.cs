using GarleVik.zmq;
using System;

namespace ZenveRa.NamedPipes
{
    /// <summary>
    /// One message carried over the named pipe: a type tag plus its text content.
    /// </summary>
    public class MessagePipe
    {
        private MessageType messageType;
        private String content;
        public string Content { get => content; set => content = value; }
        public MessageType MessageType { get => messageType; set => messageType = value; }
    }
}
