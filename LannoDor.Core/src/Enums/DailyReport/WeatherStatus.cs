/*
 * The states that weather data for a daily report can be in.
 */
namespace LannoDor.Core.Enums.DailyReport
{
	public enum WeatherStatus
	{
		Available,
		Future,
		Offline,
		Unavailable,
		LocationUnavailable,
		Locked
	}
}
