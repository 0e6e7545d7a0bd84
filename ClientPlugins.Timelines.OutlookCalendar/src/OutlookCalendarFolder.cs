/*
 * Holds a calendar folder's name and identifier as settable string properties.
 */
using System.Runtime.CompilerServices;
using System.Xml.Serialization;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendarFolder
    {
        public string Name { get; set; }

        public string Id { get; set; }
    }
}
