/*
 * Pairs one calendar folder with a checked flag for data binding; each setter raises
 * PropertyChanged only when the new value differs from the stored one.
 */
using System.ComponentModel;
using Finkit.ManicTime.Plugins;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard;

public class OutlookCalendarModelItem : INotifyPropertyChanged
{
	private bool isChecked;
	private OutlookCalendarFolder outlookCalendarFolder;


	public bool IsChecked
	{
		get { return this.isChecked; }
		set
		{
			if (isChecked != value)
			{
				isChecked = value;
				OnPropertyChanged(nameof(IsChecked));
			}
		}
	}
	public OutlookCalendarFolder OutlookCalendarFolder
	{
		get { return this.outlookCalendarFolder; }
		set
		{
			if (this.outlookCalendarFolder != value)
			{
				this.outlookCalendarFolder = value;
				OnPropertyChanged(nameof(OutlookCalendarFolder));
			}
		}
	}

	protected void OnPropertyChanged(string propertyName)
	{
		this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
	}

	/// <summary>
	/// Starts with an empty delegate so OnPropertyChanged can invoke it without a null check even
	/// when nothing has subscribed.
	/// </summary>
	public event PropertyChangedEventHandler PropertyChanged = delegate { };
}
