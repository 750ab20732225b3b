using System.Collections.Concurrent;
using GarleVik.Log;
using BelsaVik.Ui.Tray;
using BelsaVik.Ui.Tray.Status;

namespace BelsaVik.Communication.NamedPipes;

/// <summary>
/// Drains a process-wide queue of GUI messages on a 500 ms timer and hands each message to the
/// publisher in order.
/// </summary>
public class GuiQueueManager
{
    private System.Threading.Timer _timer;
    /// <summary>
    /// Static, so EnqueueMsg can add messages without an instance, and every instance drains the
    /// same queue.
    /// </summary>
    private static ConcurrentQueue<string> _eventQueue = new ConcurrentQueue<string>();

    private readonly ILogger _log;
    private readonly object _processQueueLock = new object();

    private GuiPublisher _publisher;
    private bool Init = false;

    public GuiQueueManager(ILogger logger)
    {
        _log = logger;
        _publisher = new GuiPublisher(logger);
        StartProcessing();
        // Enqueued after the timer starts, so the first tick may find the queue empty and pick
        // this up on a later tick.
        _eventQueue.Enqueue("Init");
    }

    public void StartProcessing()
    {
        _timer = new System.Threading.Timer(ProcessQueue, null, 0, 500);
        Init = true;
    }

    private void ProcessQueue(object state)
    {
        // Skips the tick if the previous one is still publishing, so messages are never published
        // concurrently or out of order.
        if(!System.Threading.Monitor.TryEnter(_processQueueLock)) return;
        
        try
        {
            while (!_eventQueue.IsEmpty)
            {
                string msg = null;
                var dequeue = _eventQueue.TryDequeue(out msg);
                if (dequeue)
                {
                    _log.Debug("Gui publish: Msg");
                    _publisher.Publish(msg);
                }
            }
        }
        catch (Exception e)
        {
            // One failed publish ends this tick's drain; the remaining messages stay queued for
            // the next tick.
            Init = false;
            _log.Error("event publish exception : " + e.Message + " and stack " + e.StackTrace);
        }
        finally
        {
            System.Threading.Monitor.Exit(_processQueueLock);
        }
    }

    public static void EnqueueMsg()
    {
        _eventQueue.Enqueue("Start Gui");
    }
}
