/*
 * Code-behind for a WPF view derived from ViewControl; its constructor only loads the layout
 * defined in the matching XAML.
 */
using System.Windows.Controls;
using Finkit.ManicTime.Client.Main.Views;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard;

/// <summary>
///   Interaction logic for AddExchangeCalendarSourceTimelineView.xaml
/// </summary>
public partial class AddExchangeCalendarSourceTimelineView : ViewControl
{
#region Constructors

    public AddExchangeCalendarSourceTimelineView()
    {
        // Loads the XAML markup and assigns named elements; without this call the view shows no
        // content.
        InitializeComponent();
    }

#endregion
}
