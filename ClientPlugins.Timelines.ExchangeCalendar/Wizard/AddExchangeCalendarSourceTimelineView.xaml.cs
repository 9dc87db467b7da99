using Finkit.ManicTime.Client.Main.Views;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard;

public partial class AddExchangeCalendarSourceTimelineView : ViewControl
{
    /// <summary>
    /// Builds the page from its XAML, which declares the ViewControl base and the controls bound to the view model.
    /// </summary>
    public AddExchangeCalendarSourceTimelineView()
    {
        this.InitializeComponent();
    }
}
