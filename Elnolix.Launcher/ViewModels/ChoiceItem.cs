/*
 * Labelled choices for combo boxes: Value carries the chosen data, Label the shown text.
 */
namespace Elnolix.Launcher.ViewModels
{
    /// <summary>Hilfsklasse für ComboBox-Einträge.</summary>
    public sealed class ChoiceItem<T> : ObservableObject
    {
        private string _label;
        public T Value { get; set; }

        public string Label
        {
            get => _label;
            // Only Label goes through ObservableObject's Set; Value is a plain auto-property.
            set => Set(ref _label, value);
        }

        /// <summary>
        /// Returning Label lets a ComboBox without template or DisplayMemberPath show the label
        /// text.
        /// </summary>
        public override string ToString() => Label;
    }
}
