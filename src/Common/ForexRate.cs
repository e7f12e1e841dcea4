using System;

namespace LanneDor.MELTANIA.Common
{
    /// <summary>A quote of a currency pair: Month 0 is spot, 1 to 12 the month-end forwards.</summary>
    public class ForexRate
    {
        public long? ForexRateId { get; set; }
        public string CurrencyName { get; set; }
        public int Month { get; set; }
        public decimal Bid { get; set; }
        public decimal Ask { get; set; }
        public decimal? Open { get; set; }
        public decimal? High { get; set; }
        public decimal? Low { get; set; }
        public decimal? Close { get; set; }
        public DateTime RateDate { get; set; }
    }
}
