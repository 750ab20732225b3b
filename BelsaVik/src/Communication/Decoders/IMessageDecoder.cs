/*
 * Contract for decoders that each handle one incoming text message.
 */
namespace BelsaVik.Communication.Decoders;

public interface IMessageDecoder
{
    void Decode(string message);
}
