using Finkit.ManicTime.Client.Main.Views;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard;

public partial class AddExchangeCalendarSourceTimelineView : ViewControl
{
    /// <summary>
    /// Builds the page from its XAML, which declares the ViewControl base and no content.
    /// </summary>
    public AddExchangeCalendarSourceTimelineView()
    {
        this.InitializeComponent();
    }
}
