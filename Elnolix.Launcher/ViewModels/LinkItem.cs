/*
 * Display data for one quick-link tile: title, target URL, vector icon with an IsFilledIcon flag,
 * tooltip and a command. The class raises no change notifications.
 */
using System.Windows.Input;
using System.Windows.Media;

namespace Elnolix.Launcher.ViewModels
{
    public sealed class LinkItem
    {
        public string Title { get; set; }
        public string Url   { get; set; }
        public Geometry Icon { get; set; }
        public bool IsFilledIcon { get; set; }
        public ICommand Command { get; set; }
        public string ToolTip { get; set; }
    }
}
