/*
 * Holds the groups an Outlook import can assign activities to, together with one replaceable
 * default group, and resolves an item's category string to one of them. The importer fills the
 * list with category groups and calls SetDefaultGroup for each calendar before reading its items.
 * It then calls GetGroup once per item, which throws until a default has been set.
 * MapOutlookColorToColor turns a category color index into the int color stored on those groups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.OutlookCalendar
{
	/// <summary>
	/// Deriving from List&lt;Group&gt; lets callers add and search groups directly; the default
	/// group is a list member too, so GetGroup's name search can also match it.
	/// </summary>
	public class OutlookGroups : List<Group>
	{
		
		/// <summary>
		/// Default outlook calendar group
		/// </summary>
		public Group DefaultGroup
		{
			get { return _defaultGroup; }
		}

		/// <summary>
		/// Null until the first SetDefaultGroup call; GetGroup refuses to run while it is null.
		/// </summary>
		private Group _defaultGroup;

		/// <summary>
		/// Set default group
		/// </summary>
		/// <param name="defaultGroup"></param>
		public void SetDefaultGroup(Group defaultGroup)
		{			
			// Only the previous default is removed, and List.Remove drops just its first
			// occurrence, so one call per calendar leaves the category groups plus the latest
			// calendar's group.
			if (Contains(_defaultGroup))
			{
				Remove(_defaultGroup);
			}

			_defaultGroup = defaultGroup;
			Add(_defaultGroup);
		}

		/// <summary>
		/// Maps outlook category color to a real color
		/// </summary>
		/// <param name="outlookColor">Outlook color</param>
		/// <returns>Real color</returns>
		public static int MapOutlookColorToColor(int outlookColor)
		{
			// Accepts indices 0 through 25, each built from red, green and blue bytes read from
			// ConstantLoader; any other index throws ArgumentOutOfRangeException, which is not a
			// COMException.
			switch (outlookColor)
			{
				case 0:
					return ColorHelper.RgbValuesToColor((byte)ConstantLoader.GetInt(4), (byte)ConstantLoader.GetInt(5), (byte)ConstantLoader.GetInt(6));
				case 1:
					return ColorHelper.RgbValuesToColor((byte)ConstantLoader.GetInt(7), (byte)ConstantLoader.GetInt(8), (byte)ConstantLoader.GetInt(9));
				case 2:
					return ColorHelper.RgbValuesToColor((byte)ConstantLoader.GetInt(10), (byte)ConstantLoader.GetInt(11), (byte)ConstantLoader.GetInt(12));
				case 3:
					return ColorHelper.RgbValuesToColor((byte)ConstantLoader.GetInt(13), (byte)ConstantLoader.GetInt(14), (byte)ConstantLoader.GetInt(15));
				case 4:
					return ColorHelper.RgbValuesToColor((byte)ConstantLoader.GetInt(16), (byte)ConstantLoader.GetInt(17), (byte)ConstantLoader.GetInt(18));
				case 5:
					return ColorHelper.RgbValuesToColor((byte)ConstantLoader.GetInt(19), (byte)ConstantLoader.GetInt(20), (byte)ConstantLoader.GetInt(21));
				case 6:
					return ColorHelper.RgbValuesToColor((byte)ConstantLoader.GetInt(22), (byte)ConstantLoader.GetInt(23), (byte)ConstantLoader.GetInt(24));
				case 7:
					return ColorHelper.RgbValuesToColor((byte)ConstantLoader.GetInt(25), (byte)ConstantLoader.GetInt(26), (byte)ConstantLoader.GetInt(27));
				case 8:
					return ColorHelper.RgbValuesToColor((byte)ConstantLoader.GetInt(28), (byte)ConstantLoader.GetInt(29), (byte)ConstantLoader.GetInt(30));
				case 9:
					// Several cases reuse another case's constant for one channel, so case 9
					// shares its green with case 1, and editing a shared constant changes both
					// colors.
					return ColorHelper.RgbValuesToColor((byte)ConstantLoader.GetInt(31), (byte)ConstantLoader.GetInt(8), (byte)ConstantLoader.GetInt(32));
				case 10:
					return ColorHelper.RgbValuesToColor((byte)ConstantLoader.GetInt(33), (byte)ConstantLoader.GetInt(34), (byte)ConstantLoader.GetInt(35));
				case 11:
					return ColorHelper.RgbValuesToColor((byte)ConstantLoader.GetInt(33), (byte)ConstantLoader.GetInt(36), (byte)ConstantLoader.GetInt(23));
				case 12:
					return ColorHelper.RgbValuesToColor((byte)ConstantLoader.GetInt(37), (byte)ConstantLoader.GetInt(38), (byte)ConstantLoader.GetInt(39));
				case 13:
					// Cases 13, 14 and 15 read one constant for all three channels, so each of
					// them yields a grey shade.
					return ColorHelper.RgbValuesToColor((byte)ConstantLoader.GetInt(40), (byte)ConstantLoader.GetInt(40), (byte)ConstantLoader.GetInt(40));
				case 14:
					return ColorHelper.RgbValuesToColor((byte)ConstantLoader.GetInt(41), (byte)ConstantLoader.GetInt(41), (byte)ConstantLoader.GetInt(41));
				case 15:
					return ColorHelper.RgbValuesToColor((byte)ConstantLoader.GetInt(42), (byte)ConstantLoader.GetInt(42), (byte)ConstantLoader.GetInt(42));
				case 16:
					return ColorHelper.RgbValuesToColor((byte)ConstantLoader.GetInt(43), (byte)ConstantLoader.GetInt(44), (byte)ConstantLoader.GetInt(45));
				case 17:
					return ColorHelper.RgbValuesToColor((byte)ConstantLoader.GetInt(32), (byte)ConstantLoader.GetInt(46), (byte)ConstantLoader.GetInt(47));
				case 18:
					return ColorHelper.RgbValuesToColor((byte)ConstantLoader.GetInt(48), (byte)ConstantLoader.GetInt(49), (byte)ConstantLoader.GetInt(50));
				case 19:
					return ColorHelper.RgbValuesToColor((byte)ConstantLoader.GetInt(51), (byte)ConstantLoader.GetInt(52), (byte)ConstantLoader.GetInt(1));
				case 20:
					return ColorHelper.RgbValuesToColor((byte)ConstantLoader.GetInt(53), (byte)ConstantLoader.GetInt(15), (byte)ConstantLoader.GetInt(54));
				case 21:
					return ColorHelper.RgbValuesToColor((byte)ConstantLoader.GetInt(55), (byte)ConstantLoader.GetInt(56), (byte)ConstantLoader.GetInt(57));
				case 22:
					return ColorHelper.RgbValuesToColor((byte)ConstantLoader.GetInt(58), (byte)ConstantLoader.GetInt(59), (byte)ConstantLoader.GetInt(60));
				case 23:
					return ColorHelper.RgbValuesToColor((byte)ConstantLoader.GetInt(61), (byte)ConstantLoader.GetInt(62), (byte)ConstantLoader.GetInt(63));
				case 24:
					return ColorHelper.RgbValuesToColor((byte)ConstantLoader.GetInt(64), (byte)ConstantLoader.GetInt(65), (byte)ConstantLoader.GetInt(66));
				case 25:
					return ColorHelper.RgbValuesToColor((byte)ConstantLoader.GetInt(67), (byte)ConstantLoader.GetInt(68), (byte)ConstantLoader.GetInt(37));
				default:
					throw new ArgumentOutOfRangeException("outlookColor");
			}
		}

		/// <summary>
		/// Gets Outlook group by categories
		/// </summary>
		/// <param name="categories">Item categories list</param>
		/// <returns>Group</returns>
		public Group GetGroup(string categories)
		{
			// Calling this before SetDefaultGroup throws; afterwards, a null or empty categories
			// string resolves to the default group.
			if (DefaultGroup == null)
			{
				throw new Exception("DefaultGroup should be set before using GetOutlookGroup.");
			}

			if (string.IsNullOrEmpty(categories))
			{
				return DefaultGroup;
			}

			// Only the text before the first ';' is used, trimmed, so "Work; Travel" looks up
			// "Work"; a string without ';' is used whole.
			string firstCategory = categories.Split(';').First().Trim();

			// Matching is exact and case-sensitive on DisplayName, and FirstOrDefault takes the
			// earliest group in list order, so duplicate names resolve to the one added first; an
			// unmatched name falls back to the default.
			Group calendarGroup = this.FirstOrDefault(item => item.DisplayName == firstCategory);

			if (calendarGroup == null)
			{
				calendarGroup = DefaultGroup;
			}

			return calendarGroup;
		}
	}
}
