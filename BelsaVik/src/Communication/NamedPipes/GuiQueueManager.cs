/*
 * Buffers GUI messages in a process-wide static queue, which a timer drains every 500 ms, sending
 * each message through a GuiPublisher. Any instance's timer drains the shared queue, and
 * EnqueueMsg needs no instance. The constructor starts the timer before queuing "Init", so that
 * message goes out on a later tick.
 */
using System.Collections.Concurrent;
using GarleVik.Log;
using BelsaVik.Ui.Tray;
using BelsaVik.Ui.Tray.Status;

namespace BelsaVik.Communication.NamedPipes;

public class GuiQueueManager
{
    private Timer _timer;
    private static ConcurrentQueue<string> _eventQueue = new ConcurrentQueue<string>();

    private readonly ILogger _log;
    private readonly object _processQueueLock = new object();

    private GuiPublisher _publisher;
    private bool _initialized = false;

    public GuiQueueManager(ILogger logger)
    {
        _log = logger;
        _publisher = new GuiPublisher(logger);
        StartProcessing();
        _eventQueue.Enqueue("Init");
    }

    public void StartProcessing()
    {
        _timer = new Timer(ProcessQueue, null, 0, 500);
        _initialized = true;
    }

    private void ProcessQueue(object state)
    {
        // TryEnter skips a tick while this instance's previous drain is still running, so its
        // timer callbacks never publish concurrently.
        if(!Monitor.TryEnter(_processQueueLock)) return;
        
        try
        {
            while (!_eventQueue.IsEmpty)
            {
                if (_eventQueue.TryDequeue(out var msg))
                {
                    _log.Debug("Gui publish: Msg");
                    _publisher.Publish(msg);
                }
            }
        }
        catch (Exception e)
        {
            // A publish exception ends the current drain. The message being published is already
            // dequeued, while the rest stay queued for the next tick.
            _initialized = false;
            _log.Error("event publish exception : " + e.Message + " and stack " + e.StackTrace);
        }
        finally
        {
            Monitor.Exit(_processQueueLock);
        }
    }

    public static void EnqueueMsg()
    {
        _eventQueue.Enqueue("Start Gui");
    }
}
