// Stand-in for ReactiveUI.WPF's ReactiveWindow<TViewModel> (ReactiveUI.WPF is not served): a WPF
// Window that is the IViewFor of its view model, so the XAML's rxui:ReactiveWindow and ReactiveUI's
// bindings build, and an ICanActivate, active from Loaded to Unloaded, so WhenActivated works.
using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Windows;

[assembly: System.Windows.Markup.XmlnsDefinition("http://reactiveui.net", "ReactiveUI")]

namespace ReactiveUI
{
    public class ReactiveWindow<TViewModel> : Window, IViewFor<TViewModel>, ICanActivate where TViewModel : class
    {
        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(
            nameof(ViewModel), typeof(TViewModel), typeof(ReactiveWindow<TViewModel>), new PropertyMetadata(null));

        public TViewModel ViewModel
        {
            get => (TViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        object IViewFor.ViewModel
        {
            get => ViewModel;
            set => ViewModel = (TViewModel)value;
        }

        IObservable<Unit> ICanActivate.Activated =>
            Observable.FromEventPattern<RoutedEventHandler, RoutedEventArgs>(h => Loaded += h, h => Loaded -= h).Select(_ => Unit.Default);

        IObservable<Unit> ICanActivate.Deactivated =>
            Observable.FromEventPattern<RoutedEventHandler, RoutedEventArgs>(h => Unloaded += h, h => Unloaded -= h).Select(_ => Unit.Default);
    }
}
