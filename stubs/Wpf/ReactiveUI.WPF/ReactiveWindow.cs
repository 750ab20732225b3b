// Stand-in for ReactiveUI.WPF's ReactiveWindow<TViewModel> (ReactiveUI.WPF is not served), compile
// only: a WPF Window that is the IViewFor of its view model, so the XAML's rxui:ReactiveWindow and
// ReactiveUI's bindings build.
using System.Windows;

[assembly: System.Windows.Markup.XmlnsDefinition("http://reactiveui.net", "ReactiveUI")]

namespace ReactiveUI
{
    public class ReactiveWindow<TViewModel> : Window, IViewFor<TViewModel> where TViewModel : class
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
    }
}
