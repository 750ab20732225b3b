/*
 * Output half of the pipe pair. start polls every 10 ms, and whenever initOutputPipe is false it
 * creates the per-user output pipe, blocks until a client connects, then sets the flag. Send runs
 * on the input thread and writes each reply as one line while the flag is set and the pipe is
 * connected. If it finds the pipe disconnected, it clears the flag so start rebuilds the pipe. The
 * static flag is the only coordination between the threads.
 */
using GarleVik.Utils;
using System;
using System.IO;
using System.IO.Pipes;

namespace PrivaRia
{
    public class NamedPipeServiceOutput
    {
        private string outputPipeName = "OutputOcr_";
        private static NamedPipeServerStream outputPipe { get; set; } 
        public static bool initOutputPipe { get; set; }

        
        public NamedPipeServiceOutput()
        {
            String userNameHash = StringUtils.Sha256Hash(Environment.UserName ?? "");
            outputPipeName = "OutputOcr_" + userNameHash;
        }

        public void start()
        {
            while (true)
            {
                if(initOutputPipe == false)
                {
                    PrivaRiaLogger.Info("init output pipe");
                    outputPipe = new NamedPipeServerStream(outputPipeName, PipeDirection.InOut, 5);
                    outputPipe.WaitForConnection();
                    initOutputPipe = true;
                    PrivaRiaLogger.Info("init output pipe - success connection");
                }
                System.Threading.Thread.Sleep(10);
            } 
        }

        
        public static void Send(string text)
        {
            if (initOutputPipe)
            {
                try
                {
                    if (outputPipe.IsConnected)
                    {
                        // The writer is flushed but not disposed, because disposing a StreamWriter
                        // also closes the pipe.
                        StreamWriter writer = new StreamWriter(outputPipe);
                        writer.WriteLine(text);
                        writer.Flush();
                    }
                    else
                    {
                        // The text is dropped on this path and not resent after the reconnect.
                        outputPipe.Close();
                        outputPipe.Dispose();
                        initOutputPipe = false;
                        System.Threading.Thread.Sleep(2000);
                    }
                }
                catch (Exception ex)
                {
                    PrivaRiaLogger.Info("ERROR " + ex.ToString());
                    System.Threading.Thread.Sleep(2000);
                    return;
                }
            }
            else
            {
                PrivaRiaLogger.Info("its not init");
            }

        }
    }
}
