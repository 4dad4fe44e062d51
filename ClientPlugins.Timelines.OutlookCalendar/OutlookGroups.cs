/*
 * Holds the groups an Outlook import can assign activities to: category groups plus one
 * replaceable default group. The importer fills it with category groups and calls SetDefaultGroup
 * for each calendar. It then asks GetGroup to resolve an event's category string, falling back to
 * the default. MapOutlookColorToColor turns an Outlook category color index into a color value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    /// <summary>
    /// The default group is kept in the list itself as well as in a field, so name lookups also see
    /// it.
    /// </summary>
    public class OutlookGroups : List<Group>
    {
        /// <summary>
        /// Records which list entry is the current default, so SetDefaultGroup can remove it when
        /// it is replaced.
        /// </summary>
        private Group _defaultGroup; //hack to know which group is default

        /// <summary>
        /// Existing default group or null.
        /// </summary>
        public Group DefaultGroup => _defaultGroup;

        /// <summary>
        /// Sets default group to OutlookGroups.
        /// </summary>
        public void SetDefaultGroup(Group defaultGroup)
        {
            // Only the previous default is removed and category groups stay. The new default is
            // appended last, so an earlier group with the same name wins in GetGroup.
            if (Contains(_defaultGroup))
            {
                Remove(_defaultGroup);
            }

            _defaultGroup = defaultGroup;
            Add(_defaultGroup);
        }

        /// <summary>
        /// From https://msdn.microsoft.com/EN-US/library/office/ff863330.aspx
        /// </summary>
        public static int MapOutlookColorToColor(int outlookColor)
        {
            // Indexes 0 to 25 map to fixed RGB values and any other value throws, so callers must
            // pass an index from that range.
            switch (outlookColor)
            {
                case 0:
                    return ColorHelper.RgbValuesToColor(0xfa, 0xa0, 0xa0);
                case 1:
                    return ColorHelper.RgbValuesToColor(0xf8, 0x80, 0x0);
                case 2:
                    return ColorHelper.RgbValuesToColor(0xff, 0xff, 0xa6);
                case 3:
                    return ColorHelper.RgbValuesToColor(0xc3, 0xff, 0xc3);
                case 4:
                    return ColorHelper.RgbValuesToColor(0x9c, 0xff, 0xff);
                case 5:
                    return ColorHelper.RgbValuesToColor(0xb4, 0xa0, 0xff);
                case 6:
                    return ColorHelper.RgbValuesToColor(0xf8, 0xa0, 0xfa);
                case 7:
                    return ColorHelper.RgbValuesToColor(0x0, 0x80, 0xc0);
                case 8:
                    return ColorHelper.RgbValuesToColor(0xc0, 0xc0, 0xc0);
                case 9:
                    return ColorHelper.RgbValuesToColor(0x80, 0x80, 0xff);
                case 10:
                    return ColorHelper.RgbValuesToColor(0x0, 0x80, 0x0);
                case 11:
                    return ColorHelper.RgbValuesToColor(0x0, 0x80, 0x40);
                case 12:
                    return ColorHelper.RgbValuesToColor(0xa0, 0x50, 0x0);
                case 13:
                    return ColorHelper.RgbValuesToColor(0x0, 0x0, 0x0);
                case 14:
                    return ColorHelper.RgbValuesToColor(0x40, 0x40, 0x40);
                case 15:
                    return ColorHelper.RgbValuesToColor(0x80, 0x80, 0x80);
                case 16:
                    return ColorHelper.RgbValuesToColor(0xff, 0x0, 0x0);
                case 17:
                    return ColorHelper.RgbValuesToColor(0x0, 0xff, 0x80);
                case 18:
                    return ColorHelper.RgbValuesToColor(0x8c, 0x53, 0x0);
                case 19:
                    return ColorHelper.RgbValuesToColor(0xff, 0x80, 0x80);
                case 20:
                    return ColorHelper.RgbValuesToColor(0x8c, 0x4c, 0x0);
                case 21:
                    return ColorHelper.RgbValuesToColor(0xf8, 0x80, 0xf8);
                case 22:
                    return ColorHelper.RgbValuesToColor(0xd0, 0x80, 0x0);
                case 23:
                    return ColorHelper.RgbValuesToColor(0x0, 0xff, 0x0);
                case 24:
                    return ColorHelper.RgbValuesToColor(0x0, 0xc0, 0xc0);
                case 25:
                    return ColorHelper.RgbValuesToColor(0x0, 0x40, 0x80);
                default:
                    throw new ArgumentOutOfRangeException(nameof(outlookColor));
            }
        }

        public Group GetGroup(string categories)
        {
            // SetDefaultGroup must have been called before any lookup.
            if (DefaultGroup == null)
            {
                throw new Exception("Default group must be set.");
            }

            //we don't have any category
            if (string.IsNullOrEmpty(categories))
            {
                return DefaultGroup;
            }

            //categories are not null
            var category = categories.Split(';').First().Trim();
            // Only the first of the semicolon-separated categories counts, trimmed. "Work; Travel"
            // matches a group whose DisplayName equals "Work" exactly, case included, and no match
            // returns the default.
            return this.FirstOrDefault(g => g.DisplayName == category) ?? DefaultGroup;
        }
    }
}
