/*
 * Routes processor status messages to one of two handlers. Messages mentioning TaskLevelRecording
 * update the recording flag in ProcessorStatusProvider. Any other message is treated as a
 * heartbeat and passed to an internal HearbeatDecoder that writes to the given HearbeatProvider.
 */
using GarleVik.Log;
using BelsaVik.Package;
using BelsaVik.Status;

namespace BelsaVik.Communication.Decoders;

public class ProcessorStatusMessageDecoder : IMessageDecoder
{
    private readonly HearbeatDecoder _hearbeatDecoder;
    private readonly ProcessorStatusProvider _processorStatusProvider;


    public ProcessorStatusMessageDecoder(ILogger logger, string processName, HearbeatProvider hearbeatProvider,
        ProcessorStatusProvider statusProvider)
    {
        _hearbeatDecoder = new HearbeatDecoder(logger, processName, hearbeatProvider);
        _processorStatusProvider = statusProvider;
    }

    public void Decode(string message)
    {
        // All checks are substring matches, and Active is tested first. A TaskLevelRecording
        // message with neither Active nor Disabled changes nothing and is not treated as a
        // heartbeat.
        if (message.Contains("TaskLevelRecording"))
        {
            if (message.Contains("Active"))
            {
                _processorStatusProvider.SetTaskLevelRecordingOn(true);
            }
            else if(message.Contains("Disabled"))
            {
                _processorStatusProvider.SetTaskLevelRecordingOn(false);
            }
        }
        else
        {
            _hearbeatDecoder.Decode(message);
        }
    }
}
