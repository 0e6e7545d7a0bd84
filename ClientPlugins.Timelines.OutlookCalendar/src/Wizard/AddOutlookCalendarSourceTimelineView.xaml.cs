/*
 * Code-behind for the add-timeline wizard view; the constructor only loads the XAML-defined
 * content through InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Common;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
    /// <summary>
    ///     Interaction logic for AddOutlookCalendarSourceTimelineView.xaml
    /// </summary>
    public partial class AddOutlookCalendarSourceTimelineView : ViewControl
    {
        public AddOutlookCalendarSourceTimelineView()
        {
            InitializeComponent();
        }
    }
}
