/*
 * Carries one time zone string in a lowercase positional member named value, as an immutable
 * record.
 */
namespace ClientPlugins.Timelines.ExchangeCalendar;

public record Office365TimeZoneSettingDto(string value);
