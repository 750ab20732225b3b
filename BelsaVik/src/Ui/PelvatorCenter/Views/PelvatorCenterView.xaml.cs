/*
 * Shows version, update date, errors and notifications in a window, wires its buttons and menu
 * items to view model commands, and keeps the window placed by the taskbar. The constructor sets
 * the view model and hooks load, resize, activation and DPI handlers, each of which recomputes
 * Left and Top from Width and ActualHeight. It then registers ReactiveUI bindings inside
 * WhenActivated, so they are added to that activation's disposable set. The handle from
 * WhenActivated is kept in Disposables so Dispose can release it along with the event handlers.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using BelsaVik.Resources.Utilities;
using BelsaVik.Ui.PelvatorCenter.ViewModels;
using ReactiveUI;

#nullable disable

namespace BelsaVik.Ui.PelvatorCenter.Views
{
    public partial class PelvatorCenterView : ReactiveWindow<PelvatorCenterViewModel>, IDisposable
    {
        public PelvatorCenterView(PelvatorCenterViewModel viewModel)
        {
            // The same view model backs both the code bindings below and any XAML bindings that go
            // through DataContext.
            ViewModel = viewModel;
            DataContext = ViewModel;

            InitializeComponent();

            Loaded += OnLoaded;
            SizeChanged += OnSizeChanged;
            Activated += PelvatorCenterView_OnActivated;
            DpiChanged += PelvatorCenterView_OnActivated;
            // The button starts visible, and the DashboardEnabled subscription further down can
            // collapse it once the view activates.
            DashboardButton.Visibility = Visibility.Visible;

            // The block runs on each activation, and everything added to disposables is disposed
            // on deactivation, so bindings are not stacked across show and hide cycles.
            Disposables = this.WhenActivated(disposables =>
            {
                this.OneWayBind(ViewModel, vm => vm.Version, v => v.VersionTextBlock.Text)
                    .DisposeWith(disposables);
                this.OneWayBind(ViewModel, vm => vm.UpdateDate, v => v.UpdateTextBlock.Text)
                    .DisposeWith(disposables);
                this.BindCommand(ViewModel, vm => vm.OpenDashboardCommand, v => v.DashboardButton)
                    .DisposeWith(disposables);
                this.BindCommand(ViewModel, vm => vm.OpenDownloadLogCommand, v => v.DownloadLogButton)
                    .DisposeWith(disposables);
                this.BindCommand(ViewModel, vm => vm.OpenRecorderGUICommand, v => v.ClientGuiButton)
                    .DisposeWith(disposables);
                this.BindCommand(ViewModel, vm => vm.RestartCommand, v => v.RestartButton)
                    .DisposeWith(disposables);
                this.BindCommand(ViewModel, vm => vm.ClearNotificationsCommand, v => v.ClearAllNotificationsButton)
                    .DisposeWith(disposables);

                //Notifications

                this.BindCommand(ViewModel, vm => vm.UnSnoozeNotificationsCommand, v => v.UnSnoozeButton)
                    .DisposeWith(disposables);

                // Together with the next binding, this gives complementary visibility from the
                // same Count: 0 shows this placeholder and hides the viewer, while 3 hides the
                // placeholder and shows the viewer.
                this.OneWayBind(ViewModel, vm => vm._notificationService.Notifications.Count, v => v.NoNotificationsTextBlock.Visibility,
                        x => x > 0 ? Visibility.Collapsed : Visibility.Visible)
                    .DisposeWith(disposables);

                this.OneWayBind(ViewModel, vm => vm._notificationService.Notifications.Count, v => v.NotificationsViewer.Visibility,
                        x => x > 0 ? Visibility.Visible : Visibility.Collapsed)
                    .DisposeWith(disposables);


                this.BindCommand(ViewModel, vm => vm.SnoozeFor1HCommand, v => v.SnoozeHourMenuItem)
                    .DisposeWith(disposables);
                this.BindCommand(ViewModel, vm => vm.SnoozeEndOfDayCommand, v => v.SnoozeEodMenuItem)
                    .DisposeWith(disposables);
                this.BindCommand(ViewModel, vm => vm.SnoozeNotificationsCommand, v => v.SnoozePermanentMenuItem)
                    .DisposeWith(disposables);

                //Agent power control

                this.BindCommand(ViewModel, vm => vm.AgentPowerChangeCommand, v => v.PowerOnButton)
                    .DisposeWith(disposables);

                // The tooltip describes the action a click would take. When AgentEnabled is true
                // it offers to stop the app, and when false it offers to start it.
                this.OneWayBind(ViewModel, vm => vm.AgentEnabled, v => v.PowerOnButton.ToolTip,
                        x =>
                        {
                            return x ? "Stop PELVATOR Connect APP" : "Start PELVATOR Connect APP";
                        })
                    .DisposeWith(disposables);

                // When the notification service does not allow the user to disable the agent, the
                // power button is collapsed rather than disabled.
                this.OneWayBind(ViewModel, vm => vm._notificationService.AllowUserToDisableAgent, v => v.PowerOnButton.Visibility,
                        x =>
                        {
                            return x ? Visibility.Visible : Visibility.Collapsed;
                        })
                    .DisposeWith(disposables);

                // The items control is bound straight to the service's collection, so items appear
                // as that collection changes.
                this.OneWayBind(ViewModel, vm => vm._notificationService.Notifications, v => v.NotificationsItemsControl.ItemsSource)
                    .DisposeWith(disposables);

                this.OneWayBind(ViewModel, vm => vm.UnSnoozeText, v => v.UnSnoozeTextBlock.Text)
                    .DisposeWith(disposables);

                // The permanent snooze option is shown only when additional snooze options are
                // enabled. The hour and end-of-day items have no such binding.
                this.OneWayBind(ViewModel, vm => vm._notificationService.SnoozeAdditionalOptionsEnabled,
                        v => v.SnoozePermanentMenuItem.Visibility,
                        x =>
                        {
                            return x ? Visibility.Visible : Visibility.Collapsed;
                        })
                    .DisposeWith(disposables);

                // This pushes the window's visibility into the view model. It reads the IsVisible
                // property rather than the lambda argument, which holds the same value.
                this.WhenAnyValue(x => x.IsVisible)
                    .Subscribe(x => ViewModel.IsVisible = IsVisible).DisposeWith(disposables);

                // ObserveOn moves the handler to the UI scheduler before it touches a control,
                // because the view model property may change off the UI thread.
                this.WhenAnyValue(x => x.ViewModel.DashboardEnabled)
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .Subscribe(x =>
                    {
                        if (x)
                            DashboardButton.Visibility = Visibility.Visible;
                        else
                            DashboardButton.Visibility = Visibility.Collapsed;
                    }).DisposeWith(disposables);

                this.WhenAnyValue(x => x.ViewModel.RecorderGuiEnabled)
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .Subscribe(x =>
                    {
                        if (x)
                            ClientGuiButton.Visibility = Visibility.Visible;
                        else
                            ClientGuiButton.Visibility = Visibility.Collapsed;
                    }).DisposeWith(disposables);

                // The unsnooze border needs both flags true. For example, snooze enabled with
                // notifications disabled leaves it collapsed.
                this.WhenAnyValue(x => x.ViewModel._notificationService.SnoozeEnabled,
                        x => x.ViewModel._notificationService.NotificationsEnabled)
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .Subscribe(x =>
                    {
                        if (x.Item1 && x.Item2)
                            UnSnoozeBorder.Visibility = Visibility.Visible;
                        else
                            UnSnoozeBorder.Visibility = Visibility.Collapsed;
                    }).DisposeWith(disposables);


                // The error border appears only when both strings have non-whitespace content. A
                // header "X" with an empty body keeps it collapsed.
                this.WhenAnyValue(x => x.ViewModel.ErrorsHeaderText,
                        x => x.ViewModel.ErrorsText)
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .Subscribe(x =>
                    {
                        if (string.IsNullOrWhiteSpace(x.Item1) || string.IsNullOrWhiteSpace(x.Item2))
                            ErrorBorder.Visibility = Visibility.Collapsed;
                        else
                            ErrorBorder.Visibility = Visibility.Visible;
                    }).DisposeWith(disposables);

                // The snooze button and the notifications grid are toggled together by the single
                // NotificationsEnabled flag.
                this.WhenAnyValue(x => x.ViewModel._notificationService.NotificationsEnabled)
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .Subscribe(x =>
                    {
                        if (x)
                        {
                            SnoozeButton.Visibility = Visibility.Visible;
                            NotificationsGrid.Visibility = Visibility.Visible;
                        }
                        else
                        {
                            SnoozeButton.Visibility = Visibility.Collapsed;
                            NotificationsGrid.Visibility = Visibility.Collapsed;
                        }
                    }).DisposeWith(disposables);
            });
        }

        /// <summary>
        /// This holds the handle returned by WhenActivated. It is assigned in the constructor and
        /// released in Dispose.
        /// </summary>
        public IDisposable Disposables { get; private set; }

        /// <summary>
        /// Setting the startup location to Manual lets the computed Left and Top take effect. The
        /// height passed in is the rendered ActualHeight, while the width is the requested Width.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            TaskBarLocationProvider.CalculateWindowPositionByTaskbar(Width, ActualHeight, out var newX,
                out var newY);
            Left = newX;
            Top = newY;
        }

        /// <summary>
        /// Each resize recomputes the position from the new size, so the window stays anchored by
        /// the taskbar as its content grows or shrinks.
        /// </summary>
        private void OnSizeChanged(object sender, RoutedEventArgs e)
        {
            TaskBarLocationProvider.CalculateWindowPositionByTaskbar(Width, ActualHeight, out var newX,
                out var newY);
            Left = newX;
            Top = newY;
        }

        /// <summary>
        /// The four event handlers are detached before the activation handle is disposed. The
        /// null-conditional call covers a Disposables that was never set.
        /// </summary>
        public void Dispose()
        {
            Loaded -= OnLoaded;
            SizeChanged -= OnSizeChanged;
            Activated -= PelvatorCenterView_OnActivated;
            DpiChanged -= PelvatorCenterView_OnActivated;
            Disposables?.Dispose();
        }

        /// <summary>
        /// The window is hidden rather than closed, so the same instance and its bindings can be
        /// shown again.
        /// </summary>
        private void CloseButton_OnClick(object sender, RoutedEventArgs e)
        {
            Hide();
        }

        /// <summary>
        /// This one handler serves both Activated and DpiChanged and repeats the same taskbar-based
        /// placement, since a DPI change can alter the window's size.
        /// </summary>
        private void PelvatorCenterView_OnActivated(object sender, EventArgs e)
        {
            TaskBarLocationProvider.CalculateWindowPositionByTaskbar(this.Width, this.ActualHeight, out var newX,
                out var newY);
            Left = newX;
            Top = newY;
        }
    }
}
