/*
 * Holds one server row with a name, a load value plus its text and brush, and a hint looked up by
 * key in the current launcher language.
 */
using System.Windows.Media;
using Elnolix.Launcher.Services;

namespace Elnolix.Launcher.ViewModels
{
    public sealed class ServerRowViewModel : ObservableObject
    {
        public string Name { get; set; }

        /// <summary>
        /// Load, LoadText and LoadBrush are plain auto-properties whose setters raise no change
        /// notification.
        /// </summary>
        public double Load { get; set; }

        public string LoadText { get; set; }
        public Brush  LoadBrush { get; set; }

        /// <summary>Sprachressourcen-Schlüssel der „Experten-Infos"-Zeile,
        /// in der jeweils aktiven Sprache ausgewertet.</summary>
        public string LoadHintKey { get; set; }

        /// <summary>Experten-Infos in der jeweils aktiven Sprache — nach einem Sprach-
        /// wechsel muss per <see cref="RefreshLanguage"/> nachgezogen werden.</summary>
        public string LoadHint =>
            LauncherLanguage.Current[LoadHintKey];

        /// <summary>
        /// Only LoadHint is re-announced: the key stays the same, but the lookup in
        /// LauncherLanguage.Current can now return other text.
        /// </summary>
        public void RefreshLanguage() => Raise(nameof(LoadHint));
    }
}
