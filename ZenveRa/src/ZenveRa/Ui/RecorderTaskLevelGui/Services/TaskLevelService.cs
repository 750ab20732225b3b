/*
 * Drives the task-level recorder window through three polling background loops that share static
 * flags with one another. The choose-app loop waits for a left click and then starts tracking. The
 * recording loop reads the element under the cursor through TaskMining, outlines it on the screen
 * and, on a click, adds it as an attribute of the foreground process before returning to tracking.
 * The tracking loop reads the foreground process each second and switches the view between the
 * record prompt, the attribute table and the no-match state. Every view change is marshalled
 * through RxApp.MainThreadScheduler, while the foreground process is found through the user32
 * calls declared below.
 */
using FlaUI.Core.Definitions;
using ZenveRa.NamedPipes;
using ZenveRa.Publishers;
using ZenveRa.Ui.RecorderTaskLevelGui.Configurations;
using ZenveRa.Ui.RecorderTaskLevelGui.ViewModels;
using ZenveRa.Ui.RecorderTaskLevelGui.Views;
using ReactiveUI;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Reactive.Concurrency;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Label = System.Windows.Controls.Label;
using Point = System.Drawing.Point;

namespace ZenveRa.Ui.RecorderTaskLevelGui.Services
{
    public class TaskLevelService
    {
        public TaskLevelService(TaskLevelViewModel viewModel)
        {
            _viewModel = viewModel;
        }

        private TaskLevelViewModel _viewModel;
        CancellationTokenSource _cancellStartRecording;
        CancellationTokenSource _cancellStartChooseBusinessApp;
        CancellationTokenSource _cancellStartTrackingAppName;
        private readonly ConfigurationListener _configurationListener;
        private readonly String defaultApplicationState = "Open application with Business Attributes";
        private readonly String recordElementText = "Select element containing business ID";
        /// <summary>
        /// Both start methods set this, and it is cleared when a click ends either loop.
        /// </summary>
        public static bool IsRunningChooseBusinessApp = false;

        /// <summary>
        /// While true, the tracking loop only shows the record prompt.
        /// </summary>
        public static bool isRunningRecording = false;

        /// <summary>
        /// Static, so every instance shares the last highlighted position; -500 makes the first
        /// recorded element always count as moved.
        /// </summary>
        static int lastX = -500;
        static int lastY = -500;

        [DllImport("user32.dll", EntryPoint = "GetForegroundWindow")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

        [DllImport("User32.dll")]
        public static extern IntPtr GetDC(IntPtr hwnd);

        [DllImport("User32.dll")]
        public static extern void ReleaseDC(IntPtr hwnd, IntPtr dc);

        // Importar la función PostMessage
        [DllImport("user32.dll")]
        public static extern bool PostMessage(IntPtr hwnd, uint msg, IntPtr wparam, IntPtr lparam);

        // Constantes para los mensajes
        private const uint WM_DISPLAYCHANGE = 0x007E;
        /// <summary>
        /// HWND_BROADCAST makes PostMessage send to all top-level windows.
        /// </summary>
        private const int HWND_BROADCAST = 0xffff;

        /// <summary>
        /// The foreground name from the previous pass; it is shown instead when the foreground is a
        /// name containing "zenvera".
        /// </summary>
        private String lastAppName = "";


        /// <summary>
        /// Polls every 50 ms until the left button is down, then waits 500 ms, cancels, and hands
        /// over to startTrackingAppName. The token passed to Task.Run only stops a task that has
        /// not yet started.
        /// </summary>
        public void startChooseBusinessApp(DataGrid AttributesTable, TaskLevelView view, TextBlock textBlock)
        {
            _cancellStartChooseBusinessApp = new CancellationTokenSource();
            IsRunningChooseBusinessApp = true;
            Task.Run(async () =>
            {
                RxApp.MainThreadScheduler.Schedule(() =>
                {
                    _viewModel.ApplicationName = defaultApplicationState;
                    AttributesTable.Visibility = Visibility.Collapsed;
                    textBlock.Visibility = Visibility.Collapsed;
                    view.NoAttributes.Visibility = Visibility.Collapsed;
                    view.EmptyFolder.Visibility = Visibility.Collapsed;
                    view.Height = 50;
                });

                while (!_cancellStartChooseBusinessApp.IsCancellationRequested)
                {
                    if (_cancellStartChooseBusinessApp.IsCancellationRequested)
                    {
                        break;
                    }

                    // Control.MouseButtons reads the global button state, so a click in any window
                    // ends the loop.
                    if (System.Windows.Forms.Control.MouseButtons == System.Windows.Forms.MouseButtons.Left)
                    {
                        Thread.Sleep(500);
                        _cancellStartChooseBusinessApp.Cancel();
                        IsRunningChooseBusinessApp = false;
                    }

                    Thread.Sleep(50);
                }
                startTrackingAppName(AttributesTable, view, textBlock);
            }, _cancellStartChooseBusinessApp.Token);
        }

        public void startRecording(DataGrid AttributesTable, TaskLevelView view, TextBlock textBlock)
        {
            IsRunningChooseBusinessApp = true;
            isRunningRecording = true;
            _cancellStartRecording = new CancellationTokenSource();
            // The view is reset before the polling loop starts.
            RxApp.MainThreadScheduler.Schedule(() =>
            {
                _viewModel.ApplicationPrefixName = "";
                _viewModel.ApplicationName = recordElementText;
                view.Height = 50;
                AttributesTable.Visibility = Visibility.Collapsed;
                view.NoAttributes.Visibility = Visibility.Collapsed;
                view.EmptyFolder.Visibility = Visibility.Collapsed;
            });

            Task.Run(async () =>
            {
                while (!_cancellStartRecording.IsCancellationRequested)
                {
                    if (_cancellStartRecording.IsCancellationRequested)
                    {
                        break;
                    }
                    // Screen coordinates, which RecordElementFromPoint uses to find the element
                    // under the cursor.
                    Point point = System.Windows.Forms.Cursor.Position;

                    var recordedElement =
                        TaskMining.RecordElementFromPoint(null, point.X, point.Y);

                    // The outline is redrawn on every 50 ms pass, even when the element has not
                    // changed.
                    PrintRectangleForRecordedElement(recordedElement);

                    if (System.Windows.Forms.Control.MouseButtons == System.Windows.Forms.MouseButtons.Left)
                    {
                        RxApp.MainThreadScheduler.Schedule(() =>
                        {
                            // GetActiveWindowProcessName runs inside the scheduled action, so it
                            // reads the foreground window when the UI thread runs it, with the
                            // name in its original case.
                            _viewModel.AddAttribute(GetActiveWindowProcessName(), recordedElement);
                        });

                        IsRunningChooseBusinessApp = false;
                        Thread.Sleep(500);
                        // Cancelling ends this loop after the current pass; StopRecording then
                        // restarts tracking and clears isRunningRecording.
                        _cancellStartRecording.Cancel();
                        StopRecording(AttributesTable, view, textBlock);
                    }

                    Thread.Sleep(50);

                    // Broadcasts only when the element's position changes: from the initial
                    // (-500,-500) a first element at (120,80) triggers a broadcast and is stored,
                    // and later passes over the same element post nothing.
                    if (lastX != recordedElement.x || lastY != recordedElement.y)
                    {
                        PostMessage((IntPtr)HWND_BROADCAST, WM_DISPLAYCHANGE, IntPtr.Zero, IntPtr.Zero);
                        lastX = recordedElement.x;
                        lastY = recordedElement.y;
                    }
                }
            }, _cancellStartRecording.Token);
        }

        /// <summary>
        /// StopTracking restarts the tracking loop before the recording flag is cleared.
        /// </summary>
        public void StopRecording(DataGrid AttributesTable, TaskLevelView view, TextBlock textBlock)
        {
            StopTracking(AttributesTable, view, textBlock);
            isRunningRecording = false;
        }

        /// <summary>
        /// Once a second, shows the attributes of the foreground application. While recording, it
        /// only keeps the record prompt on screen. Each call cancels the earlier loop and runs the
        /// new one on its own token source.
        /// </summary>
        public void startTrackingAppName(DataGrid AttributesTable, TaskLevelView view, TextBlock textBlock)
        {
            // Cancelling the previous source first leaves a single tracking loop; the token is
            // captured locally, so each loop keeps checking its own token after the field is
            // replaced.
            _cancellStartTrackingAppName?.Cancel();
            _cancellStartTrackingAppName = new CancellationTokenSource();
            var token = _cancellStartTrackingAppName.Token;
            Task.Run(() =>
            {
                while (!token.IsCancellationRequested)
                {
                    if (isRunningRecording)
                    {
                        RxApp.MainThreadScheduler.Schedule(() =>
                        {
                            _viewModel.ApplicationPrefixName = "";
                            _viewModel.ApplicationName = recordElementText;
                            view.NoAttributes.Visibility = Visibility.Collapsed;
                            view.EmptyFolder.Visibility = Visibility.Collapsed;
                        });
                    }
                    else
                    {
                        // Lower-cased, and "Unknown" when there is no foreground window or its
                        // process is gone.
                        var activeApp = GetProcessName();
                        var taskLevelApp = TaskLevelGlobalConfiguration.taskLevelApp;
                        var noDisplay = false;

                        // noDisplay ends up true for names containing "zenvera" or any configured
                        // name, so a configured "Billing" matches a foreground "billingclient".
                        if (activeApp.Contains("zenvera"))
                        {
                            noDisplay = true;
                        }
                        foreach (var app in taskLevelApp)
                        {
                            if (activeApp.ToLower().Contains(app.ToLower()))
                            {
                                noDisplay = true;
                            }
                        }

                        // An unrelated foreground app shows the text block with the table hidden.
                        if (!noDisplay)
                        {
                            RxApp.MainThreadScheduler.Schedule(() =>
                            {
                                _viewModel.ApplicationPrefixName = "";
                                _viewModel.ApplicationName = "";
                                AttributesTable.Visibility = Visibility.Collapsed;
                                textBlock.Visibility = Visibility.Visible;
                                view.EmptyFolder.Visibility = Visibility.Collapsed;
                                view.CancelButton.Visibility = Visibility.Visible;
                                view.CaptureButton.Visibility = Visibility.Collapsed;
                                view.NoAttributes.Visibility = Visibility.Collapsed;
                                view.Height = 210;
                            });
                            // The continue skips the 1 s sleep, so this state is checked again
                            // after only 100 ms.
                            Thread.Sleep(100);
                            continue;
                        }

                        RxApp.MainThreadScheduler.Schedule(() =>
                        {
                            textBlock.Visibility = Visibility.Collapsed;
                            view.CancelButton.Visibility = Visibility.Visible;

                            // The empty-state icons depend on the attributes the view model
                            // currently holds.
                            if(_viewModel.Attributes == null || _viewModel.Attributes.Count == 0)
                            {
                                view.NoAttributes.Visibility = Visibility.Visible;
                                view.EmptyFolder.Visibility = Visibility.Visible;
                            }
                            else
                            {
                                view.NoAttributes.Visibility = Visibility.Collapsed;
                                view.EmptyFolder.Visibility = Visibility.Collapsed;
                            }
                        });
                        
                        // Three refresh triggers are checked in order, and each one updates
                        // lastAppName, so a later check in the same pass no longer sees a change.
                        // These calls run on this background thread, not through the scheduler.
                        if (BusinessConfigReceiver.shouldRefreshBusinessConfig)
                        {
                            _viewModel.Refresh();
                            _viewModel.GetAttributesForApp(activeApp, lastAppName);
                            lastAppName = activeApp;
                            BusinessConfigReceiver.shouldRefreshBusinessConfig = false;
                        }

                        // Switching to a name containing "zenvera" leaves lastAppName unchanged,
                        // so the label further down keeps naming the last other application.
                        if (lastAppName != activeApp && !activeApp.Contains("zenvera"))
                        {
                            _viewModel.GetAttributesForApp(activeApp, lastAppName);
                            lastAppName = activeApp;
                        }

                        if (TaskLevelGlobalConfiguration.shouldRefresh)
                        {
                            _viewModel.GetAttributesForApp(activeApp, lastAppName);
                            lastAppName = activeApp;
                            TaskLevelGlobalConfiguration.shouldRefresh = false;
                        }

                        // "Unknown" is not empty, so it is shown as "Application: Unknown".
                        if (!string.IsNullOrEmpty(activeApp))
                        {
                            RxApp.MainThreadScheduler.Schedule(() =>
                            {
                                // activeApp is captured for this pass, while lastAppName is read
                                // only when the UI thread runs the action.
                                if (activeApp.Contains("zenvera"))
                                {
                                    _viewModel.ApplicationPrefixName = "Application:";
                                    _viewModel.ApplicationName = " " + lastAppName;
                                }
                                else
                                {

                                    _viewModel.ApplicationPrefixName = "Application:";
                                    _viewModel.ApplicationName = " " + activeApp;
                                }

                                AttributesTable.Visibility = Visibility.Visible;
                                view.Height = 210;
                            });
                        }
                    }
                    // Matched and recording states are refreshed once a second.
                    Thread.Sleep(1000);
                }
            }, token);
        }

        /// <summary>
        /// Restarts the tracking loop, which ends the earlier one, and clears any leftover
        /// highlight.
        /// </summary>
        public void StopTracking(DataGrid AttributesTable, TaskLevelView view, TextBlock textBlock)
        {
            // Restarting cancels the running loop; the broadcast follows the restart.
            startTrackingAppName(AttributesTable, view, textBlock);
            PostMessage((IntPtr)HWND_BROADCAST, WM_DISPLAYCHANGE, IntPtr.Zero, IntPtr.Zero);
        }

        public void StopAppTracking()
        {
            // Stops tracking without starting a new loop; the choose-app and recording loops are
            // not affected.
            _cancellStartTrackingAppName?.Cancel();
        }

        /// <summary>
        /// Draws a 3-pixel yellow outline straight onto the device context of the whole screen
        /// (GetDC with a zero handle); nothing here erases it.
        /// </summary>
        private void PrintRectangleForRecordedElement(TaskLevelData data)
        {
            var hdc = GetDC(IntPtr.Zero);
            var graphics = System.Drawing.Graphics.FromHdc(hdc);
            System.Drawing.Pen pen = new System.Drawing.Pen(System.Drawing.Color.Yellow, 3);
            // The rectangle uses the element's recorded x, y, width and height in screen
            // coordinates.
            graphics.DrawRectangle(pen, new System.Drawing.Rectangle(data.x, data.y, data.width, data.height));
            graphics.Dispose();
            pen.Dispose();
            ReleaseDC(IntPtr.Zero, hdc);
        }

        private string GetActiveWindowProcessName()
        {
            IntPtr hWnd = GetForegroundWindow();
            // No foreground window gives "Unknown", which then becomes the process name passed to
            // AddAttribute.
            if (hWnd == IntPtr.Zero)
                return "Unknown";

            GetWindowThreadProcessId(hWnd, out uint processId);
            // The name keeps its original casing, unlike GetProcessName.
            try
            {
                return Process.GetProcessById((int)processId).ProcessName;
            }
            catch (Exception e) when (e is ArgumentException || e is InvalidOperationException)
            {
                // The process exited after its window was read.
                return "Unknown";
            }
        }

        private string GetProcessName()
        {
            IntPtr hWnd = GetForegroundWindow();
            if (hWnd == IntPtr.Zero)
                return "Unknown";

            // The BOOL-style result of GetWindowThreadProcessId is not checked; only the returned
            // process id is used.
            GetWindowThreadProcessId(hWnd, out uint processId);
            
            // Lower-cased so the match against configured names and "zenvera" ignores case.
            try
            {
                return Process.GetProcessById((int)processId).ProcessName.ToLower();
            }
            catch (Exception e) when (e is ArgumentException || e is InvalidOperationException)
            {
                // The process exited after its window was read.
                return "Unknown";
            }
        }
    }
}
