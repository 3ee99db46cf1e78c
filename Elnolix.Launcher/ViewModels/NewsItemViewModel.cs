/*
 * Display data for one news entry, with the date as ready-made text; without change notifications,
 * bindings see only the values present when first read.
 */
using System.Windows.Input;

namespace Elnolix.Launcher.ViewModels
{
    public sealed class NewsItemViewModel
    {
        public string DateText { get; set; }
        public string Title    { get; set; }
        public string Summary  { get; set; }
        public string Link     { get; set; }
        public ICommand Command { get; set; }
    }
}
