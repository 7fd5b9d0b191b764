/*
 * Checks TrafficMonitor on the loopback interface, starting from settings dated long ago. Today's
 * count must restart from zero, while the all-time total keeps its 1000 bytes and grows by the
 * same amount as today's count.
 */
using System.Net.Http;

namespace TalroVan.Tests;

public class TrafficTests
{
    [Fact]
    public void Counts_the_growth_of_the_interface_counters_and_restarts_today_on_a_new_date()
    {
        var settings = new AppSettings { StatsDate = "2000-01-01", TotalBytesToday = 500, TotalBytesAllTime = 1000 };
        Ui.Run(() =>
        {
            using var monitor = new TrafficMonitor(settings, "lo");
            monitor.Start();
            using var http = new HttpClient();
            // 25 requests, each followed by 100 ms of pumping, give the monitor about 2.5 seconds
            // of loopback traffic to sample.
            for (int i = 0; i < 25; i++)
            {
                // Traffic on loopback, to the stand-in backend.
                _ = http.GetStringAsync(AuthService.BaseUrl + "/api/web/tariffs");
                Ui.Pump(100);
            }
            monitor.Stop();
        });
        Assert.Equal(DateTime.Now.ToString("yyyy-MM-dd"), settings.StatsDate);
        Assert.True(settings.TotalBytesToday > 0);
        // Today's 500 bytes belong to the old date, so the all-time total is 1000 plus only what
        // was counted now.
        Assert.Equal(1000 + settings.TotalBytesToday, settings.TotalBytesAllTime);
    }
}
