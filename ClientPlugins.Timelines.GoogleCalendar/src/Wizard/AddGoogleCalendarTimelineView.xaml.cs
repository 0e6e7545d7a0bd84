/*
 * Code-behind for a wizard view control; its constructor only loads the XAML-defined layout.
 */
using Finkit.ManicTime.Client.Main.Views;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
    /// <summary>
    /// Interaction logic for AddGoogleCalendarTimelineView.xaml
    /// </summary>
    public partial class AddGoogleCalendarTimelineView : ViewControl
    {
        public AddGoogleCalendarTimelineView()
        {
            // Builds the named XAML elements, so it must run before any of them are used.
            InitializeComponent();
        }
    }
}
