/*
 * Carries one string in a lowercase property named value, compared by value.
 */
namespace ClientPlugins.Timelines.ExchangeCalendar;

public record Office365TimeZoneSettingDto(string value);
