/*
 * Reads appointments from a running or newly started Outlook instance through late-bound COM calls
 * and turns them into Activity objects for a date range; it also lists the calendar folders that
 * can be chosen for import. GetEvents first builds groups from the Outlook categories. Then, for
 * each requested calendar, it restricts the items to those overlapping from–to, gives each one a
 * group by category or by subject, and clips its times to the range. GetAllCalendarFolders walks
 * the folder tree through the recursive AddFolders. All COM access goes through the private
 * InvokeMember helper, and COM objects are handed to Marshal.ReleaseComObject as their use ends.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Finkit.ManicTime.Common.Win32.COM;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;

namespace ClientPlugins.Timelines.OutlookCalendar
{
	public static class OutlookCalendarImporter
	{
		/// <summary>
		/// Lets one call resolve a name either as a method or as a property getter on a late-bound
		/// COM object, so callers need not know which kind of member it is.
		/// </summary>
		private const BindingFlags InvokeFlags = BindingFlags.InvokeMethod | BindingFlags.GetProperty;

		/// <summary>
		/// Gets events
		/// </summary>
		/// <param name="outlookCalendars">Outlook calendars</param>
		/// <param name="useCategories">Use categories as groups, otherwise activities are grouped by subject</param>
		/// <param name="getNewGroup">Get A new group</param>
		/// <param name="getNewActivity">Getting new activity</param>
		/// <param name="from">From date</param>
		/// <param name="to">To date</param>
		/// <param name="dayStartShift">Day start shift to adjust start date</param>
		/// <returns>Array of events imported from Outlook app</returns>
		public static Activity[] GetEvents(List<OutlookCalendar> outlookCalendars, bool useCategories, Func<Group> getNewGroup, Func<Activity> getNewActivity, DateTime from, DateTime to, TimeSpan dayStartShift)
		{
			const string session = "Session";

			object outlookApplication = null;

			// The outer try/finally releases the application object whether the import returns or
			// throws.
			try
			{
				try
				{
					// Attaches to an already running instance; a FileNotFoundException whose
					// message contains the checked text is logged and the attach is tried once
					// more, while any other FileNotFoundException propagates.
					try
					{
						outlookApplication = MarshalEx.GetActiveObject("Outlook.Application");
					}
					catch (FileNotFoundException fileNotFoundException)
					{
						if (!fileNotFoundException.Message.Contains("CLSIDFromProgID failed"))
						{
							throw;
						}

						ApplicationLog.WriteError(fileNotFoundException);

						outlookApplication = MarshalEx.GetActiveObject("Outlook.Application");
					}
				}
				catch (COMException comException)
				{
					// Reached when either attach attempt fails with a COMException, such as when
					// no instance is running; a new instance is then created from the ProgID.
					ApplicationLog.WriteError(comException);

					outlookApplication = Activator.CreateInstance(Type.GetTypeFromProgID("Outlook.Application"));
				}

				// The session is used below only for GetFolderFromID, which resolves calendars
				// that are given by id.
				object outlookSession = InvokeMember(outlookApplication, session, BindingFlags.GetProperty);
				List<Activity> activities = new List<Activity>();
				// Collects one group per category plus the current calendar's default group;
				// OutlookGroups.GetGroup searches it later.
				OutlookGroups outlookCalendarGroups = new OutlookGroups();
				object outlookNamespace = InvokeMember(outlookApplication, StringResources.Localize(24233), InvokeFlags, StringResources.Localize(24214));

				// If reading categories fails with a COMException, the import goes on with
				// whatever groups were added so far, and items whose category has no group fall
				// back to the calendar's default group.
				try
				{
					IEnumerable outlookCategories = (IEnumerable)InvokeMember(outlookNamespace, "Categories", BindingFlags.GetProperty);

					foreach (object item in outlookCategories)
					{
						Group outlookCalendarGroup = getNewGroup.Invoke();
						outlookCalendarGroup.DisplayName = InvokeMember(item, "Name", BindingFlags.GetProperty).ToString();
						outlookCalendarGroup.DisplayKey = outlookCalendarGroup.DisplayName;
						// Category groups use the category name as display name, key and source
						// id, and take their color from the category's color index.
						outlookCalendarGroup.Color = OutlookGroups.MapOutlookColorToColor((int)InvokeMember(item, "CategoryColor", BindingFlags.GetProperty));
						outlookCalendarGroup.SourceId = outlookCalendarGroup.DisplayName;

						outlookCalendarGroups.Add(outlookCalendarGroup);
					}

					Marshal.ReleaseComObject(outlookCategories);
				}
				catch (COMException)
				{
					// ignored
				}

				// Keeps items that overlap the range, meaning they start no later than to and end
				// no earlier than from, with dates in the current culture's "g" format; with a
				// 9:00–17:00 range, an 8:00–10:00 item passes because 8:00 <= 17:00 and 10:00 >=
				// 9:00.
				string filter = "[Start] <= '" + to.ToString("g") + "' AND [End] >= '" + from.ToString("g") + "'";

				foreach (OutlookCalendar calendar in outlookCalendars)
				{
					object calendarFolder;

					// A calendar with no id uses the folder returned by GetDefaultFolder for the
					// value 9; otherwise the folder is looked up by its entry id.
					if (calendar.OutlookCalendarId == null)
					{
						calendarFolder = InvokeMember(outlookNamespace, "GetDefaultFolder", InvokeFlags, 9);
					}
					else
					{
						calendarFolder = InvokeMember(outlookSession, "GetFolderFromID", InvokeFlags, calendar.OutlookCalendarId);
					}

					object calendarItems = InvokeMember(calendarFolder, "Items", InvokeFlags, null);

					Group outlookCalendarGroup;
					// A fresh group per calendar, carrying its name, color and id; SetDefaultGroup
					// replaces the previous calendar's default, so items without a matching
					// category land here.
					outlookCalendarGroup = getNewGroup.Invoke();
					outlookCalendarGroup.Color = calendar.Color;
					outlookCalendarGroup.DisplayName = calendar.Name;
					outlookCalendarGroup.DisplayKey = outlookCalendarGroup.DisplayName;
					outlookCalendarGroup.SourceId = calendar.OutlookCalendarId;

					outlookCalendarGroups.SetDefaultGroup(outlookCalendarGroup);

					InvokeMember(calendarItems, StringResources.Localize(23864), InvokeFlags, StringResources.Localize(23869), false);
					// Recurring occurrences are expanded, so the restricted items walked below can
					// hold many items for one series.
					InvokeMember(calendarItems, "IncludeRecurrences", BindingFlags.SetProperty, true);
					// Restrict applies the overlap filter and yields the collection walked below.
					object foundItems = InvokeMember(calendarItems, "Restrict", InvokeFlags, filter);
					object currentItem = InvokeMember(foundItems, StringResources.Localize(23809), InvokeFlags, null);
					// Subject groups are cached per calendar under the lowercased subject, so
					// "Standup" and "standup" share one group named with whichever casing came
					// first.
					Dictionary<string, Group> groupsByName = new Dictionary<string, Group>();

					// Items are fetched one at a time; each is released before GetNext is called,
					// and a null result ends the walk.
					while (currentItem != null)
					{
						DateTime startDate = (DateTime)InvokeMember(currentItem, "Start", BindingFlags.GetProperty, null);
						DateTime endDate = (DateTime)InvokeMember(currentItem, "End", BindingFlags.GetProperty, null);
						bool allDays = (bool)InvokeMember(currentItem, "AllDayEvent", BindingFlags.GetProperty, null);

						// Timed items must overlap from–to and have positive length, so an item
						// whose start equals its end is skipped; all-day items are kept when their
						// start, passed through FromUnshiftedDateTime, is no later than
						// from.AsStartDate(dayStartShift).
						if ((!allDays && startDate <= to && endDate >= from && startDate < endDate) || (allDays && Finkit.ManicTime.Common.DateTimeHelper.FromUnshiftedDateTime(startDate) <= from.AsStartDate(dayStartShift)))
						{
							string activityName = InvokeMember(currentItem, "Subject", BindingFlags.GetProperty, null).ToString();
							string locationDetail = InvokeMember(currentItem, StringResources.Localize(24030), BindingFlags.GetProperty, null).ToString();
							string location = InvokeMember(currentItem, "Location", BindingFlags.GetProperty, null).ToString();
							string id = InvokeMember(currentItem, "EntryID", BindingFlags.GetProperty, null).ToString();
							string description = InvokeMember(currentItem, "Body", BindingFlags.GetProperty, null).ToString();

							Activity activity = getNewActivity.Invoke();
							activity.SourceId = id;
							// A non-empty location is appended in parentheses, so subject "Review"
							// with location "Room 4" gives "Review (Room 4)".
							activity.DisplayName = activityName + (!string.IsNullOrEmpty(location) ? " (" + location + ")" : "");

							string categories = InvokeMember(currentItem, "Categories", BindingFlags.GetProperty, null).ToString();

							if (useCategories)
							{
								// Only the item's first category decides the group; see
								// OutlookGroups.GetGroup.
								activity.Group = outlookCalendarGroups.GetGroup(categories);
							}
							else
							{
								string groupName = activityName;

								if (!groupsByName.ContainsKey(groupName.ToLower()))
								{
									Group group = getNewGroup.Invoke();
									group.DisplayName = groupName;
									group.DisplayKey = group.DisplayName;
									group.Color = RandomColorGenerator.GetRandomColor(groupName);

									group.SourceId = groupName;
									groupsByName.Add(groupName.ToLower(), group);
								}

								activity.Group = groupsByName[groupName.ToLower()];
							}

							// With both texts present the result is "Location: " plus the location
							// detail, a newline and the body; with only one present it is that one
							// alone, the location still prefixed; with neither it is empty.
							string tooltipDescription = string.IsNullOrEmpty(locationDetail) && string.IsNullOrEmpty(description)
								? ""
								: !string.IsNullOrEmpty(locationDetail)
									? (!string.IsNullOrEmpty(description) ? "Location: " + locationDetail + Environment.NewLine + description : "Location: " + locationDetail)
									: description;

							activity.TooltipDescription = tooltipDescription;

							activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(tooltipDescription);
							activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(tooltipDescription);

							// All-day items span the whole requested range and are marked inactive
							// rather than clipped.
							if (allDays)
							{
								activity.StartTime = from;
								activity.EndTime = to;
								activity.IsActive = false;
							}
							else
							{
								// Timed items are clipped to the range, so 8:00–10:00 within
								// 9:00–17:00 becomes 9:00–10:00.
								activity.StartTime = from > startDate ? from : startDate;
								activity.EndTime = to < endDate ? to : endDate;
							}

							activities.Add(activity);
						}

						Marshal.ReleaseComObject(currentItem);
						currentItem = InvokeMember(foundItems, "GetNext", InvokeFlags, null);
					}

					// Released once per calendar after its walk, innermost object first.
					Marshal.ReleaseComObject(foundItems);
					Marshal.ReleaseComObject(calendarItems);
					Marshal.ReleaseComObject(calendarFolder);
				}

				Marshal.ReleaseComObject(outlookNamespace);
				Marshal.ReleaseComObject(outlookSession);
				return activities.ToArray();
			}
			finally
			{
				if (outlookApplication != null)
				{
					Marshal.ReleaseComObject(outlookApplication);
				}
			}
		}

		/// <summary>
		/// Gets all calendar folders
		/// </summary>
		public static List<OutlookCalendarFolder> GetAllCalendarFolders()
		{
			const string session = "Session";
			const string folders = "Folders";

			List<OutlookCalendarFolder> outlookCalendarFolders;

			object outlookApplication = null;

			try
			{
				// Always goes through Activator instead of first trying to attach to a running
				// instance as GetEvents does.
				outlookApplication = Activator.CreateInstance(Type.GetTypeFromProgID("Outlook.Application"));

				object outlookSession = InvokeMember(outlookApplication, session, BindingFlags.GetProperty);

				object folder = InvokeMember(outlookSession, folders, BindingFlags.GetProperty);

				outlookCalendarFolders = new List<OutlookCalendarFolder>();

				// Starts the recursion at depth 0 with an empty parent path, so top-level names
				// carry no prefix.
				AddFolders(outlookCalendarFolders, "", folder, 0);

				Marshal.ReleaseComObject(outlookSession);
				Marshal.ReleaseComObject(folder);
			}
			finally
			{
				if (outlookApplication != null)
				{
					Marshal.ReleaseComObject(outlookApplication);
				}
			}

			return outlookCalendarFolders;
		}

		/// <summary>
		/// Walks one folder collection with GetFirst/GetNext and adds folders whose DefaultItemType
		/// is 1 under a backslash-joined path such as "Mailbox\Calendar\Team". A failure on one
		/// folder is logged and the walk moves to its next sibling, because the finally block
		/// releases the folder and advances either way.
		/// </summary>
		private static void AddFolders(List<OutlookCalendarFolder> folders, string parentFolderName, object fld, int recursionDepth)
		{
			object folder = InvokeMember(fld, "GetFirst", InvokeFlags, null);

			while (folder != null)
			{
				try
				{
					int calendarFolderType = (int)InvokeMember(folder, "DefaultItemType", BindingFlags.GetProperty);
					string calendarFolderName = InvokeMember(folder, "Name", BindingFlags.GetProperty) as string;

					if (calendarFolderType == 1)
					{
						object calendarFolderId = InvokeMember(folder, "EntryID", BindingFlags.GetProperty);

						folders.Add(new OutlookCalendarFolder()
						{
							Name = string.IsNullOrEmpty(parentFolderName) ? calendarFolderName.ToString() : string.Format("{0}\\{1}", parentFolderName, calendarFolderName != null ? calendarFolderName.ToString() : null),
							Id = calendarFolderId.ToString()
						});
					}

					object subFolder = InvokeMember(folder, "Folders", BindingFlags.GetProperty);

					// Folders at depths 0 and 1 are always descended into, so a type-1 folder two
					// levels down is found even under a parent of another type; below that, only
					// type-1 folders are entered.
					if (calendarFolderType == 1 || recursionDepth <= 1)
					{
						AddFolders(folders, string.IsNullOrEmpty(parentFolderName) ? calendarFolderName.ToString() : string.Format("{0}\\{1}", parentFolderName, calendarFolderName != null ? calendarFolderName.ToString() : null), subFolder, recursionDepth + 1);
					}

					Marshal.ReleaseComObject(subFolder);
				}
				catch (Exception e)
				{
					ApplicationLog.WriteError(e);
				}
				finally
				{
					Marshal.ReleaseComObject(folder);
					folder = InvokeMember(fld, "GetNext", InvokeFlags, null);
				}
			}
		}

		/// <summary>
		/// Late-bound reflection call with no binder; args go straight to the COM member, and a
		/// null target throws before any call is made.
		/// </summary>
		private static object InvokeMember(object target, string memberName, BindingFlags bindingFlags, params object[] args)
		{
			return target.GetType().InvokeMember(memberName, bindingFlags, null, target, args);
		}
	}
}
