/*
 * Holds one time zone string as an immutable record that compares by value.
 */
namespace ClientPlugins.Timelines.ExchangeCalendar;

public record Office365TimeZoneSetting(string TimeZone);
