using ReactiveUI;
using System.Runtime.CompilerServices;

namespace GrepoBot.Models.Configurations
{
    /// <summary>
    /// Base for settings sections that tell their owner when a value should be saved.
    /// </summary>
    public class ConfigurationBase : ReactiveObject
    {
        public event Action? SaveRequested;

        protected void SetAndRaiseSave<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            // Returns before any notification, so setting an equal value raises neither
            // PropertyChanged nor a save.
            if (EqualityComparer<T>.Default.Equals(field, value))
                return;

            this.RaiseAndSetIfChanged(ref field, value, propertyName);
            SaveRequested?.Invoke();
        }

        /// <summary>
        /// Requests a save without raising PropertyChanged, so bound views are not refreshed by
        /// this change.
        /// </summary>
        protected void SetAndRaiseSaveWithoutNotifyChange<T>(ref T field, T value)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return;

            field = value;
            SaveRequested?.Invoke();
        }
    }
}
