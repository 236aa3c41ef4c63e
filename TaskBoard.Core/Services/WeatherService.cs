/*
 * Keeps a weather string fetched over HTTP in static fields and exposes it through one shared
 * instance. UpdateAsync stores either the trimmed reply or a failure marker, along with the time
 * of the fetch. CurrentWeather returns the stored text only for 30 minutes after that time, and
 * returns a placeholder otherwise.
 */
using System.Net.Http;

namespace TaskBoard.Services;

public sealed class WeatherService
{
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(5) };
    private static string _cachedWeather;
    private static DateTime _lastFetch = DateTime.MinValue;
    private static readonly TimeSpan CacheDuration = TimeSpan.FromMinutes(30);
    private const string DefaultWeather = "未知（天气信息正在获取中）";

    public static readonly WeatherService Instance = new();

    private WeatherService() { }

    public string CurrentWeather
    {
        get
        {
            // Before the first fetch, or after 30 minutes, the placeholder is returned. A stored
            // failure marker expires in the same way.
            if (_cachedWeather != null && DateTime.Now - _lastFetch < CacheDuration)
                return _cachedWeather;
            return DefaultWeather;
        }
    }

    public async Task UpdateAsync()
    {
        try
        {
            var result = await Client.GetStringAsync(
                Environment.GetEnvironmentVariable("TASKBOARD_WEATHER_URL") ?? "https://wttr.in/?format=%C+%t&lang=zh");
            _cachedWeather = result.Trim();
            _lastFetch = DateTime.Now;
        }
        catch
        {
            _cachedWeather = "获取失败";
            _lastFetch = DateTime.Now;
        }
    }
}
