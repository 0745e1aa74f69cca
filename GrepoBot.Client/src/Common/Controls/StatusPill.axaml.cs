using Avalonia;
using Avalonia.Controls;
using GrepoBot.Lang;

namespace GrepoBot.Client.Common.Controls
{
    /// <summary>
    /// Reusable status indicator pill that shows the running / off state with a pulsing dot.
    /// Use the <see cref="IsRunning"/> property to set the state via Binding.
    /// </summary>
    public partial class StatusPill : UserControl
    {
        /// <summary>
        /// Matches the default IsRunning of false.
        /// </summary>
        private string _statusText = GrepoBot.Lang.Resources.Common_Status_Off;

        public StatusPill()
        {
            this.InitializeComponent();
            // OnPropertyChanged does not fire for the default false, so the initial text and
            // pseudo-class are set here explicitly.
            UpdateRunningState(false);
        }

        public static readonly StyledProperty<bool> IsRunningProperty =
                AvaloniaProperty.Register<StatusPill, bool>(
                        nameof(IsRunning),
                        defaultValue: false,
                        defaultBindingMode: Avalonia.Data.BindingMode.OneWay);

        public bool IsRunning
        {
            get => GetValue(IsRunningProperty);
            set => SetValue(IsRunningProperty, value);
        }

        public static readonly DirectProperty<StatusPill, string> StatusTextProperty =
                AvaloniaProperty.RegisterDirect<StatusPill, string>(
                        nameof(StatusText),
                        p => p.StatusText);

        public string StatusText
        {
            get => _statusText;
            // Hosts cannot set this. It changes only through IsRunning, and SetAndRaise notifies
            // the #Root.StatusText binding.
            private set => SetAndRaise(StatusTextProperty, ref _statusText, value);
        }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            if (change.Property == IsRunningProperty)
            {
                // Toggling the state sets the :running pseudo-class, which switches the styles in
                // the XAML to the success colours and the pulsing dot.
                UpdateRunningState(change.GetNewValue<bool>());
            }
        }

        private void UpdateRunningState(bool isRunning)
        {
            // Set/Clear the pseudo-class so the success styles apply via the :running pseudo-class
            this.PseudoClasses.Set(":running", isRunning);

            // Show text only (dot is the indicator)
            StatusText = isRunning ? GrepoBot.Lang.Resources.Common_Status_Running : GrepoBot.Lang.Resources.Common_Status_Off;
        }
    }
}
