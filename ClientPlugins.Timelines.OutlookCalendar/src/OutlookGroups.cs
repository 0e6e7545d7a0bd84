/*
 * Holds the groups for one import: category groups added by the importer plus a single default
 * group standing for the calendar currently being read. SetDefaultGroup swaps that default in
 * place, MapOutlookColorToColor turns an Outlook category color index into a color value, and
 * GetGroup picks the group for an appointment's category string, falling back to the default.
 */
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.Helpers;
using Group = Finkit.ManicTime.Plugins.Groups.Group;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace ClientPlugins.Timelines.OutlookCalendar
{
	public class OutlookGroups : List<Group>
	{
		/// <summary>
		///     The default Group
		/// </summary>
		private Group _defaultGroup;

		/// <summary>
		///     The default Group
		/// </summary>
		public Group DefaultGroup => _defaultGroup;

		/// <summary>
		///     Set DefaultGroup with the assignment of all groups
		/// </summary>
		/// <param name="defaultGroup">DefaultGroup</param>
		public void SetDefaultGroup(Group defaultGroup)
		{
			// Removing the old default first keeps only one default group in the list; on the
			// first call the field is null and nothing is removed.
			if (Contains(_defaultGroup))
				Remove(_defaultGroup);

			_defaultGroup = defaultGroup;
			Add(_defaultGroup);
		}

		/// <summary>
		/// Converts Outlook color codes to the colors
		/// </summary>
		/// <param name="outlookColor">outlook color code</param>
		/// <returns></returns>
		public static int MapOutlookColorToColor(int outlookColor)
		{
			// Indexes 0 through 25 each map to a fixed RGB value; any other index reaches the
			// default case and throws.
			switch (outlookColor)
			{
				case 0:
					return ColorHelper.RgbValuesToColor(234, 134, 134);
				case 1:
					return ColorHelper.RgbValuesToColor(255, 185, 134);
				case 2:
					return ColorHelper.RgbValuesToColor(175, 255, 208);
				case 3:
					return ColorHelper.RgbValuesToColor(64, 216, 216);
				case 4:
					return ColorHelper.RgbValuesToColor(192, 192, 64);
				case 5:
					return ColorHelper.RgbValuesToColor(170, 170, 255);
				case 6:
					return ColorHelper.RgbValuesToColor(216, 105, 216);
				case 7:
					return ColorHelper.RgbValuesToColor(192, 64, 64);
				case 8:
					return ColorHelper.RgbValuesToColor(64, 116, 191);
				case 9:
					return ColorHelper.RgbValuesToColor(128, 134, 186);
				case 10:
					return ColorHelper.RgbValuesToColor(150, 150, 150);
				case 11:
					return ColorHelper.RgbValuesToColor(150, 168, 200);
				case 12:
					return ColorHelper.RgbValuesToColor(96, 96, 96);
				case 13:
					return ColorHelper.RgbValuesToColor(40, 40, 40);
				case 14:
					return ColorHelper.RgbValuesToColor(41, 41, 41);
				case 15:
					return ColorHelper.RgbValuesToColor(42, 42, 42);
				case 16:
					return ColorHelper.RgbValuesToColor(43, 44, 45);
				case 17:
					return ColorHelper.RgbValuesToColor(201, 16, 186);
				case 18:
					return ColorHelper.RgbValuesToColor(48, 49, 48);
				case 19:
					return ColorHelper.RgbValuesToColor(165, 190, 0);
				case 20:
					return ColorHelper.RgbValuesToColor(126, 230, 126);
				case 21:
					return ColorHelper.RgbValuesToColor(55, 56, 57);
				case 22:
					return ColorHelper.RgbValuesToColor(58, 59, 60);
				case 23:
					return ColorHelper.RgbValuesToColor(61, 62, 63);
				case 24:
					return ColorHelper.RgbValuesToColor(64, 65, 66);
				case 25:
					return ColorHelper.RgbValuesToColor(67, 68, 96);
				default:
					throw new System.ArgumentOutOfRangeException("Outlook color not mapped.");
			}
		}

		/// <summary>
		/// Get the right group for the category
		/// </summary>
		/// <param name="categories">outlook categories</param>
		/// <returns></returns>
		public Group GetGroup(string categories)
		{
			// A default must be set before lookups, which GetEvents does for each calendar ahead
			// of reading its items.
			if (DefaultGroup == null)
			{
				throw new System.Exception(@"Default group is null");
			}

			// Items without categories go to the default group.
			if (string.IsNullOrEmpty(categories))
				return DefaultGroup;

			// Only the first of a comma-separated list counts: "Work, Travel" looks up "Work".
			var category = categories.Split(',').First().Trim();
			// Matching is an exact, case-sensitive comparison with DisplayName, and the first
			// group found wins.
			var group = this.FirstOrDefault(g => g.DisplayName == category);

			// when the group is not found return default group
			if (group == null)
			{
				group = DefaultGroup;
			}

			return group;
		}
	}

}
