/*
 * Builds its own GuiServer from the given logger and passes every published string straight to
 * that server's Send method.
 */
using GarleVik.Log;

namespace BelsaVik.Communication.NamedPipes;

public class GuiPublisher
{
    private ILogger _logger;
    private readonly GuiServer _guiServer;

    public GuiPublisher(ILogger logger)
    {
        _logger = logger;
        _guiServer = new GuiServer(logger);
    }

    /// <summary>
    ///     Publish message.
    /// </summary>
    public void Publish(string msg)
    {
        _guiServer.Send(msg);
    }
}
