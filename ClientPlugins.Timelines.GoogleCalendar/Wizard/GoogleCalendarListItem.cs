/*
 * Holds an item's checked flag, id, summary, description and background brush for data binding.
 * Each setter stores a new value and then raises PropertyChanged through OnPropertyChanged, so
 * bound views refresh.
 */
namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
    using System.ComponentModel;
    using System.Windows.Media;

    public class GoogleCalendarListItem : INotifyPropertyChanged
    {
        private bool isChecked;

        private string id;

        private string summary;

        private SolidColorBrush backgroundColor;

        private string description;

        public bool IsChecked
        {
            get => this.isChecked;

            set
            {
                // An equal value returns early, so setting the same value raises no event.
                if (this.isChecked == value)
                {
                    return;
                }

                // The field is stored before the event is raised, so handlers read the new value.
                this.isChecked = value;
                this.OnPropertyChanged(nameof (this.IsChecked));
            }
        }

        public string Id
        {
            get => this.id;

            set
            {
                // String equality compares content, so an equal string in a new instance raises no
                // event.
                if (this.id == value)
                {
                    return;
                }

                this.id = value;
                this.OnPropertyChanged(nameof (this.Id));
            }
        }

        public string Summary
        {
            get => this.summary;

            set
            {
                if (this.summary == value)
                {
                    return;
                }

                this.summary = value;
                this.OnPropertyChanged(nameof (this.Summary));
            }
        }

        public SolidColorBrush BackgroundColor
        {
            get => this.backgroundColor;

            set
            {
                // Brushes compare by reference here, so a different brush of the same color still
                // raises the event.
                if (this.backgroundColor == value)
                {
                    return;
                }

                this.backgroundColor = value;
                this.OnPropertyChanged(nameof (this.BackgroundColor));
            }
        }

        public string Description
        {
            get => this.description;

            set
            {
                if (this.description == value)
                {
                    return;
                }

                this.description = value;
                this.OnPropertyChanged(nameof (this.Description));
            }
        }

        protected void OnPropertyChanged(string propertyName)
        {
            // No null check is needed because the event starts with an empty handler that outside
            // code cannot remove.
            this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        public event PropertyChangedEventHandler PropertyChanged = delegate (object sender, PropertyChangedEventArgs e)
        {
        };
    }
}
