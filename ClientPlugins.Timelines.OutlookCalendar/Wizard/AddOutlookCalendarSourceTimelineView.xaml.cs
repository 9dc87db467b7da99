/*
 * Code-behind whose constructor only loads the view's XAML-defined layout.
 */
using Finkit.ManicTime.Client.Main.Views;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard;

public partial class AddOutlookCalendarSourceTimelineView : ViewControl
{
	public AddOutlookCalendarSourceTimelineView()
	{
		InitializeComponent();
	}
}
