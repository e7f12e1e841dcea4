// Stands in for the market-rate service: reads the user's CSV of quotes (Pair,Month,Bid,Ask,Open,High,Low,Close,Date;
// month 0 is spot with the day's OHLC, 1 to 12 the month-end forwards), writes the newest quote of each pair and month
// to the cache as the live list and stores the spot quotes as history (replacing a stored one of the same pair and day).
// Run: dotnet run --project stubs/RateFeed -- quotes.csv [appsettings.json] [--Key=Value ...]
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.StackExchangeRedis;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using LanneDor.MELTANIA.Common;
using LanneDor.MELTANIA.DataAccessObjects;

var csv = Path.GetFullPath(args[0]);
var settings = Path.GetFullPath(args.Length > 1 && !args[1].StartsWith("--") ? args[1] : "src/appsettings.json");
// Relative paths (the SQLite file) as the program reads them, from its own folder.
Directory.SetCurrentDirectory(Path.GetDirectoryName(settings));
var config = new ConfigurationBuilder().AddJsonFile(settings).AddCommandLine(args.Where(a => a.StartsWith("--")).ToArray()).Build();

static decimal? Number(string text) => string.IsNullOrWhiteSpace(text) ? null : decimal.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
var quotes = File.ReadLines(csv).Select(line => line.Split(',').Select(f => f.Trim()).ToArray())
    .Where(f => f.Length >= 9 && int.TryParse(f[1], out _))
    .Select(f => new ForexRate
    {
        CurrencyName = f[0].ToUpperInvariant(), Month = int.Parse(f[1]), Bid = Number(f[2]).Value, Ask = Number(f[3]).Value,
        Open = Number(f[4]), High = Number(f[5]), Low = Number(f[6]), Close = Number(f[7]),
        RateDate = DateTime.Parse(f[8], CultureInfo.InvariantCulture).Date
    }).ToList();

var live = quotes.GroupBy(q => (q.CurrencyName, q.Month)).Select(g => g.OrderBy(q => q.RateDate).Last()).OrderBy(q => q.CurrencyName).ThenBy(q => q.Month).ToList();
using (var cache = new RedisCache(Options.Create(new RedisCacheOptions { Configuration = config.GetConnectionString("Redis") })))
{
    new CacheHelper(cache).Set(config["AppSetting:LiveRateKey"], JsonConvert.SerializeObject(live, Helper.GetJsonSettings()));
}

using var db = new MeltaniaContext(new DbContextOptionsBuilder<MeltaniaContext>().UseSqlite(config.GetConnectionString("Sqlite")).Options);
db.Database.EnsureCreated();
var spots = quotes.Where(q => q.Month == 0).ToList();
foreach (var spot in spots)
{
    db.ForexRates.RemoveRange(db.ForexRates.Where(r => r.CurrencyName == spot.CurrencyName && r.Month == 0 && r.RateDate == spot.RateDate));
}
db.SaveChanges();
db.ForexRates.AddRange(spots);
db.SaveChanges();
Console.WriteLine($"{live.Count} live rates under {config["AppSetting:LiveRateKey"]}, {spots.Count} spot quotes stored.");
