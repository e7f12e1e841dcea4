/*
 * Builds each report through one pipeline: Query narrows a table by the request's filters in the
 * database and by a chosen date in memory, the Orders, Invoices, Forwards, Borrowings and Payments
 * helpers pass that through db.Calc, and Chart or Nested sums the resulting points into labelled
 * series. Utilisations and cancellations reach a report only through their forward, so the
 * request's filters test the forward while the period tests the row's own date. Reports that price
 * at market await LoadRates first; until then liveRates is empty and Rate answers only for INR.
 * Currency codes and bank names are resolved in memory, and the currency map is cached for the
 * instance's lifetime.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using LanneDor.MELTANIA.BusinessObjects.Interfaces;
using LanneDor.MELTANIA.Common;
using LanneDor.MELTANIA.DataAccessObjects;
using LanneDor.MELTANIA.ViewModels;
using LanneDor.MELTANIA.ViewModels.Report;

namespace LanneDor.MELTANIA.BusinessObjects
{
    /// <summary>
    /// Reports and dashboard charts over the signed-in tenant's transactions: each reads the rows the request selects,
    /// takes their derived amounts from TransactionCalc and sums them in memory by a key. Amounts stay in their own
    /// currency (charts keep currencies apart as series or groups); where exposure meets hedges, imports count negative against
    /// exports. Gains, losses and MTM are in the base currency (INR).
    /// </summary>
    public class ReportBO : IReport
    {
        private readonly MeltaniaContext db;
        private readonly IForex iForex;
        /// <summary>
        /// Currency id to code, filled from the Currencies table on the first Code call and reused
        /// afterwards; null until then.
        /// </summary>
        private Dictionary<int, string> currencies;
        /// <summary>
        /// Empty until LoadRates runs; while empty, Rate finds no quote for any non-INR currency,
        /// so Mtm of every forward comes out as zero.
        /// </summary>
        private List<ForexRate> liveRates = new();

        public ReportBO(MeltaniaContext context, IForex forex)
        {
            db = context;
            iForex = forex;
        }

        /// <summary>A point before summing: Outer is the group (currency, bank or period) of the reports that nest points.</summary>
        private record P(string Outer, string Label, string Group, decimal? Value);

        /// <summary>
        /// Wraps a result already computed so the synchronous reports fit the task-returning
        /// members.
        /// </summary>
        private static Task<T> Done<T>(T result) => Task.FromResult(result);

        /// <summary>
        /// A null date passes; FromDate counts from the start of its day and ToDate through the end
        /// of its day, because the bound is the midnight after it, so a ToDate at 17:30 still
        /// admits rows at 23:59 that day.
        /// </summary>
        private static bool InPeriod(DateTime? date, ReportRequest r) => date == null
            || ((r.FromDate == null || date >= r.FromDate.Value.Date) && (r.ToDate == null || date < r.ToDate.Value.Date.AddDays(1)));

        /// <summary>The rows of the r's company, currency, contract type, bank and forward type whose date (null: any) is in its period.</summary>
        private List<T> Query<T>(ReportRequest r, Func<T, DateTime?> date) where T : class
        {
            // Filters enter the database query through EF.Property, so each needs T to map a
            // property of that name; CompanyGuid, CurrencyId and ContractType are applied to any T
            // whenever the request sets them.
            IQueryable<T> q = db.Set<T>();
            if (r.CompanyGuid != null) { q = q.Where(e => EF.Property<Guid?>(e, "CompanyGuid") == r.CompanyGuid); }
            if (r.CurrencyId != null) { q = q.Where(e => EF.Property<int>(e, "CurrencyId") == r.CurrencyId); }
            if (r.ContractType != null) { q = q.Where(e => EF.Property<ContractType>(e, "ContractType") == r.ContractType); }
            // Reflection skips the bank filter for types without a BankGuid property, and the
            // forward type filter applies only to Forward.
            if (r.BankGuid != null && typeof(T).GetProperty("BankGuid") != null) { q = q.Where(e => EF.Property<Guid?>(e, "BankGuid") == r.BankGuid); }
            if (r.ForwardType != null && typeof(T) == typeof(Forward)) { q = q.Where(e => EF.Property<ForwardType>(e, "ForwardType") == r.ForwardType); }
            // The date selector is a plain delegate the database can't translate, so the period
            // test runs in memory after ToList.
            return q.ToList().Where(e => InPeriod(date(e), r)).ToList();
        }

        /// <summary>
        /// The default date decides the period; callers pass another selector, such as a due date,
        /// or _ =&gt; null to admit rows of any date.
        /// </summary>
        private List<Order> Orders(ReportRequest r, Func<Order, DateTime?> date = null) => db.Calc(Query(r, date ?? (o => o.OrderDate)));
        private List<Invoice> Invoices(ReportRequest r, Func<Invoice, DateTime?> date = null) => db.Calc(Query(r, date ?? (i => i.InvoiceDate)));
        private List<Forward> Forwards(ReportRequest r, Func<Forward, DateTime?> date = null) => db.Calc(Query(r, date ?? (f => f.DealDate)));
        private List<Borrowing> Borrowings(ReportRequest r, Func<Borrowing, DateTime?> date = null) => db.Calc(Query(r, date ?? (b => b.BorrowingDate)));
        /// <summary>
        /// The payment type is tested in memory after Query and before Calc.
        /// </summary>
        private List<RemittancePayment> Payments(ReportRequest r, RemittancePaymentType type) =>
            db.Calc(Query<RemittancePayment>(r, p => p.PaymentDate).Where(p => p.RemittancePaymentType == type).ToList());

        /// <summary>Rows under the r's forwards (of any deal date), dated in its period, each with its forward.</summary>
        private List<(T Row, Forward Forward)> OfForwards<T>(ReportRequest r, Func<T, Guid?> forward, Func<T, DateTime> date) where T : class
        {
            // Forwards of any deal date, keyed by guid, so a row dated in the period counts even
            // when its forward was dealt earlier.
            var forwards = Forwards(r, _ => null).ToDictionary(f => f.ForwardGuid);
            // Loads the whole table of T and keeps rows whose forward passed the request's
            // filters, so bank and forward type come from the forward.
            return db.Set<T>().ToList().Where(e => forward(e) != null && forwards.ContainsKey(forward(e)) && InPeriod(date(e), r)).Select(e => (e, forwards[forward(e)])).ToList();
        }

        /// <summary>
        /// Utilisations and cancellations dated in the period, each paired with its forward for
        /// currency, contract type and rate.
        /// </summary>
        private List<(Utilisation Row, Forward Forward)> Uses(ReportRequest r) => OfForwards<Utilisation>(r, u => u.ForwardGuid, u => u.UtilisationDate);
        private List<(Cancellation Row, Forward Forward)> Cuts(ReportRequest r) => OfForwards<Cancellation>(r, c => c.ForwardGuid, c => c.CancellationDate);

        /// <summary>
        /// An id with no currency row comes back as its number, e.g. 7 gives "7", which matches no
        /// live quote in Rate.
        /// </summary>
        private string Code(int currencyId) =>
            (currencies ??= db.Currencies.ToDictionary(c => c.CurrencyId, c => c.CurrencyCode)).TryGetValue(currencyId, out var code) ? code : currencyId.ToString();

        /// <summary>
        /// A null id, an unknown id or a null name all give "Unassigned", so such rows collect
        /// under one label.
        /// </summary>
        private static string Of(Dictionary<Guid?, string> names, Guid? id) => id != null && names.TryGetValue(id, out var name) && name != null ? name : "Unassigned";

        /// <summary>
        /// Month 5 gives Q(5+2)/3 = Q2 and H(5+5)/6 = H1; month 7 gives Q3 and H2; a null or other
        /// DateType gives yyyy-MM.
        /// </summary>
        private static string Period(DateTime d, YearType? type) => type switch
        {
            YearType.QUARTERLY => $"{d.Year}-Q{(d.Month + 2) / 3}",
            YearType.HALF_YEARLY => $"{d.Year}-H{(d.Month + 5) / 6}",
            YearType.YEARLY => $"{d.Year}",
            _ => d.ToString("yyyy-MM")
        };

        private static string Period(DateTime d, ReportRequest r) => Period(d, r.DateType);

        /// <summary>Exports sell the currency, imports buy it: the sign of a gain from a rate above the market.</summary>
        private static int Sign(ContractType type) => type == ContractType.Import ? -1 : 1;

        /// <summary>
        /// Points sharing a label and group are summed, null values as zero, and sorted by label
        /// then group; Outer is ignored, so Nested calls this once per outer group.
        /// </summary>
        private static List<ChartData> Chart(IEnumerable<P> points) => points.GroupBy(p => (p.Label, p.Group)).OrderBy(g => g.Key.Label).ThenBy(g => g.Key.Group)
            .Select(g => new ChartData { Label = g.Key.Label, Group = g.Key.Group, Value = g.Sum(p => p.Value ?? 0) }).ToList();

        private static List<ChartData> Chart<T>(IEnumerable<T> rows, Func<T, string> label, Func<T, decimal?> value, Func<T, string> group = null) =>
            Chart(rows.Select(x => new P(null, label(x), group?.Invoke(x), value(x))));

        /// <summary>
        /// Groups points by Outer, a null Outer sorting first, into one CurrencyGroupData each; T
        /// only has to derive from CurrencyGroupDataList, which lets the hedge and period reports
        /// share it.
        /// </summary>
        private static T Nested<T>(IEnumerable<P> points) where T : CurrencyGroupDataList, new() =>
            new() { Data = points.GroupBy(p => p.Outer).OrderBy(g => g.Key).Select(g => new CurrencyGroupData { Label = g.Key, Data = Chart(g) }).ToList() };

        /// <summary>
        /// Two points per row under the same outer and label, so a row's exposure and hedge land
        /// side by side.
        /// </summary>
        private static P[] Pair(string outer, string label, decimal? exposure, decimal? hedged) =>
            new[] { new P(outer, label, "Exposure", exposure), new P(outer, label, "Hedged", hedged) };

        /// <summary>
        /// Zero when the chart has no such label and group.
        /// </summary>
        private static decimal Sum(List<ChartData> rows, string label, string group) => rows.Where(x => x.Label == label && x.Group == group).Sum(x => x.Value);

        /// <summary>
        /// Rows without a rate drop out of both sums: 100 at 80 and 300 at 84 give (8000 + 25200) /
        /// 400 = 83; null when the remaining weight totals zero; rounded to four places.
        /// </summary>
        private static decimal? Average<T>(IEnumerable<T> rows, Func<T, decimal> weight, Func<T, decimal?> rate)
        {
            var rated = rows.Where(x => rate(x) != null).ToList();
            var total = rated.Sum(weight);
            return total == 0 ? null : Math.Round(rated.Sum(x => weight(x) * rate(x).Value) / total, 4);
        }

        /// <summary>
        /// The same rows are charted twice, labelled once by month and once by quarter, with one
        /// series per Group; a null Group makes one series.
        /// </summary>
        private static T QuarterMonth<T>(string label, IEnumerable<(DateTime Date, string Group, decimal Value)> rows) where T : QuarterMonthChartData, new() => new()
        {
            Label = label,
            Months = Chart(rows, x => Period(x.Date, YearType.MONTHLY), x => x.Value, x => x.Group),
            Quarters = Chart(rows, x => Period(x.Date, YearType.QUARTERLY), x => x.Value, x => x.Group)
        };

        /// <summary>The live list the rate service keeps in the cache.</summary>
        private async Task LoadRates()
        {
            // Replaces the whole list on each call; every report that reads Rate or Mtm awaits
            // this first.
            liveRates = await iForex.GetLiveRates().ConfigureAwait(false);
        }

        /// <summary>
        /// The live rate of a currency in INR for a date: spot (Month 0) up to today, else the month-end forward of the date's
        /// month (1 is this month's end, at most 12); the bid for exports, the ask for imports. Null when not quoted.
        /// </summary>
        private decimal? Rate(string code, DateTime date, ContractType type)
        {
            // INR prices at 1 without any quote.
            if (code == "INR") { return 1; }
            var today = DateTime.Today;
            // With today in month 3, a later date this month gives 1, one in month 5 gives 3, one
            // eleven months ahead gives 12, and anything later is held at 12; today or earlier
            // gives spot, 0.
            var month = date.Date <= today ? 0 : Math.Min(12, (date.Year - today.Year) * 12 + date.Month - today.Month + 1);
            // Quotes are matched by the pair name, the currency code followed by INR, and the
            // month number.
            var quote = liveRates.FirstOrDefault(q => q.CurrencyName == code + "INR" && q.Month == month);
            return quote == null ? null : type == ContractType.Import ? quote.Ask : quote.Bid;
        }

        /// <summary>A forward's outstanding marked to the live rate of its maturity (nil when not quoted).</summary>
        private decimal Mtm(Forward f) =>
            Sign(f.ContractType) * (f.ForwardRate - (Rate(Code(f.CurrencyId), f.MaturityDate, f.ContractType) ?? f.ForwardRate)) * (f.OutstandingAmount ?? 0);

        /// <summary>
        /// Sign keeps gains positive on both sides: an export forward at 83.50 delivered 1000 at
        /// 83.00 gains 0.50 × 1000 = 500, the same import loses 500; no delivery rate gives zero.
        /// </summary>
        private static decimal Realised(Forward f, decimal amount, decimal? rate) => rate == null ? 0 : Sign(f.ContractType) * (f.ForwardRate - rate.Value) * amount;

        /// <summary>Gain or loss realised by currency and period: deliveries at their rate against the forward's, cancellations at their own figure.</summary>
        private IEnumerable<P> Realisations(ReportRequest r) =>
            Uses(r).Select(x => new P(Code(x.Forward.CurrencyId), Period(x.Row.UtilisationDate, r), "Utilisation", Realised(x.Forward, x.Row.Amount, x.Row.Rate)))
            .Concat(Cuts(r).Select(x => new P(Code(x.Forward.CurrencyId), Period(x.Row.CancellationDate, r), "Cancellation", x.Row.GainLoss ?? Realised(x.Forward, x.Row.Amount, x.Row.Rate))));

        /// <summary>Open exposure (orders not invoiced, invoices not paid) and forwards outstanding by currency.</summary>
        private List<ChartData> Cover(ReportRequest r) => Chart(Orders(r).Select(o => new P(null, Code(o.CurrencyId), "Exposure", Sign(o.ContractType) * o.OutstandingValue))
            .Concat(Invoices(r).Select(i => new P(null, Code(i.CurrencyId), "Exposure", Sign(i.ContractType) * i.OutstandingValue)))
            .Concat(Forwards(r).Select(f => new P(null, Code(f.CurrencyId), "Hedged", Sign(f.ContractType) * f.OutstandingAmount))));

        /// <summary>
        /// Percentage to two places: 750 hedged of 1000 exposure gives 75.00; zero exposure gives
        /// 0.
        /// </summary>
        private static decimal Ratio(decimal part, decimal whole) => whole == 0 ? 0 : Math.Round(part * 100 / whole, 2);

        /// <summary>
        /// Labels each order by the name its key maps to and groups by currency, so a chart row is
        /// one name in one currency; value defaults to OrderValue.
        /// </summary>
        private List<ChartData> OrdersBy(ReportRequest r, Dictionary<Guid?, string> names, Func<Order, Guid?> key, Func<Order, decimal?> value = null) =>
            Chart(Orders(r), o => Of(names, key(o)), value ?? (o => o.OrderValue), o => Code(o.CurrencyId));

        /// <summary>
        /// Names of every bank in the table, of all companies, so a forward's bank resolves
        /// whatever company the request names.
        /// </summary>
        private Dictionary<Guid?, string> BankNames() => db.Banks.ToDictionary(b => b.BankGuid, b => b.BankName);

        /// <summary>
        /// Banks of the request's company and bank, filtered after loading the whole table; these
        /// supply the limit points.
        /// </summary>
        private List<Bank> Banks(ReportRequest r) => db.Banks.ToList().Where(b => (r.CompanyGuid == null || b.CompanyGuid == r.CompanyGuid) && (r.BankGuid == null || b.BankGuid == r.BankGuid)).ToList();

        /// <summary>
        /// Outer is the bank name, label the currency code and group the forward type.
        /// </summary>
        private Task<HedgeCurrencyGroupDataList> ByBank(ReportRequest r, Func<Forward, decimal?> value)
        {
            var banks = BankNames();
            return Done(Nested<HedgeCurrencyGroupDataList>(Forwards(r).Select(f => new P(Of(banks, f.BankGuid), Code(f.CurrencyId), f.ForwardType.ToString(), value(f)))));
        }

        /// <summary>Projected exposure of the months in the r (the company's monthly exposure rows), imports negative.</summary>
        private List<(DateTime Date, string Group, decimal Value)> Projected(ReportRequest r) => db.CompanyExposures.ToList()
            .Where(e => e.Month != null && e.CurrencyId != null && (r.CompanyGuid == null || e.CompanyGuid == r.CompanyGuid) && (r.CurrencyId == null || e.CurrencyId == r.CurrencyId)
                && (r.ContractType == null || e.ContractType == r.ContractType) && InPeriod(new DateTime(e.Year, e.Month.Value, 1), r))
            .Select(e => (new DateTime(e.Year, e.Month.Value, 1), Code(e.CurrencyId.Value), Sign(e.ContractType ?? ContractType.Export) * e.Exposure)).ToList();

        /// <summary>
        /// Rows are keyed by currency code, contract type and, when byPeriod, the period of each
        /// row's own date; otherwise the period part is null and all dates of a currency and type
        /// fold into one row.
        /// </summary>
        private List<MISReport> Mis(ReportRequest r, bool byPeriod)
        {
            (string, ContractType, string) Key(int currencyId, ContractType type, DateTime date) => (Code(currencyId), type, byPeriod ? Period(date, r) : null);
            var orders = Orders(r).ToLookup(o => Key(o.CurrencyId, o.ContractType, o.OrderDate));
            var invoices = Invoices(r).ToLookup(i => Key(i.CurrencyId, i.ContractType, i.InvoiceDate));
            var forwards = Forwards(r).ToLookup(f => Key(f.CurrencyId, f.ContractType, f.DealDate));
            var uses = Uses(r).ToLookup(u => Key(u.Forward.CurrencyId, u.Forward.ContractType, u.Row.UtilisationDate));
            // Keys from all four sources are united and sorted as tuples (code, then contract
            // type, then period); a key missing from one lookup yields an empty group, so zero
            // sums and a null average. EffectiveRate weights each forward's contracted rate by the
            // amount delivered against it.
            return orders.Select(g => g.Key).Concat(invoices.Select(g => g.Key)).Concat(forwards.Select(g => g.Key)).Concat(uses.Select(g => g.Key)).Distinct().OrderBy(k => k)
                .Select(k => new MISReport
                {
                    CurrencyCode = k.Item1,
                    ContractType = k.Item2,
                    Period = k.Item3,
                    OrderValue = orders[k].Sum(o => o.OrderValue),
                    InvoiceValue = invoices[k].Sum(i => i.InvoiceValue),
                    ForwardAmount = forwards[k].Sum(f => f.ForwardAmount),
                    ForwardRate = Average(forwards[k], f => f.ForwardAmount, f => f.ForwardRate),
                    OutstandingAmount = forwards[k].Sum(f => f.OutstandingAmount ?? 0),
                    UtilisedAmount = uses[k].Sum(u => u.Row.Amount),
                    EffectiveRate = Average(uses[k], u => u.Row.Amount, u => u.Forward.ForwardRate)
                }).ToList();
        }

        /// <summary>
        /// The order rows themselves, with the amounts Calc derives, within the period by order
        /// date.
        /// </summary>
        public List<Order> GetOrderHedgeReport(ReportRequest r) => Orders(r);

        /// <summary>
        /// Per currency, signed order value against signed hedged value, so an import of 500
        /// offsets an export of 800 to 300.
        /// </summary>
        public Task<List<ChartData>> GetOrderHedgeReportSummary(ReportRequest r) =>
            Done(Chart(Orders(r).SelectMany(o => Pair(null, Code(o.CurrencyId), Sign(o.ContractType) * o.OrderValue, Sign(o.ContractType) * o.HedgedValue))));

        public Task<List<MISReport>> GetMISReport(ReportRequest r) => Done(Mis(r, false));

        /// <summary>
        /// The MIS rows split by the period of each row's date, per the request's DateType.
        /// </summary>
        public Task<List<MISReport>> GetEffectiveRateData(ReportRequest r) => Done(Mis(r, true));

        /// <summary>
        /// One MIS report per company the request admits, ordered by name; companies with no rows
        /// are left out.
        /// </summary>
        public Task<List<MISReportMultiple>> GetMISReportMultiple(ReportRequest r) => Done(db.Companies.ToList()
            .Where(c => r.CompanyGuid == null || c.CompanyGuid == r.CompanyGuid).OrderBy(c => c.CompanyName)
            .Select(c =>
            {
                // The company is set on the object Copy returns, so r keeps its own CompanyGuid
                // for the next company.
                var one = r.Copy();
                one.CompanyGuid = c.CompanyGuid;
                return new MISReportMultiple { CompanyGuid = c.CompanyGuid, CompanyName = c.CompanyName, Data = Mis(one, false) };
            }).Where(m => m.Data.Count > 0).ToList());

        public Task<List<Forward>> GetForwardOutstandings(ReportRequest r) => Done(Forwards(r).Where(f => f.OutstandingAmount > 0).ToList());

        public Task<List<Cancellation>> GetForwardCancellations(ReportRequest r) => Done(Cuts(r).Select(x => x.Row).ToList());

        public Task<List<Utilisation>> GetForwardsUtilised(ReportRequest r) => Done(Uses(r).Select(x => x.Row).ToList());

        public Task<List<Order>> GetOrderOutstandings(ReportRequest r) => Done(Orders(r).Where(o => o.OutstandingValue > 0).ToList());

        public Task<List<Order>> GetOrdersUtilised(ReportRequest r) => Done(Orders(r).Where(o => o.InvoicedValue > 0).ToList());

        public Task<List<Shipment>> GetOrderShipped(ReportRequest r)
        {
            // Orders of any date pass the filters; the period applies to the shipment date
            // instead.
            var orders = Query<Order>(r, _ => null).Select(o => o.OrderGuid).ToHashSet();
            return Done(db.Shipments.ToList().Where(s => orders.Contains(s.OrderGuid) && InPeriod(s.ShipmentDate, r)).ToList());
        }

        public Task<List<Invoice>> GetInvoiceOutstandings(ReportRequest r) => Done(Invoices(r).Where(i => i.OutstandingValue > 0).ToList());

        public Task<List<Invoice>> GetInvoiceUtilised(ReportRequest r) => Done(Invoices(r).Where(i => i.ReceivedValue > 0).ToList());

        public Task<List<RemittancePayment>> GetAdvanceOutstandingsReport(ReportRequest r) =>
            Done(Payments(r, RemittancePaymentType.Advance).Where(p => p.OutstandingValue > 0).ToList());

        public Task<List<RemittancePayment>> GetAdvanceUtilised(ReportRequest r) =>
            Done(Payments(r, RemittancePaymentType.Advance).Where(p => p.UtilisedValue > 0).ToList());

        public Task<List<Borrowing>> GetBorrowingOutstandings(ReportRequest r) => Done(Borrowings(r).Where(b => b.OutstandingAmount > 0).ToList());

        public Task<List<Borrowing>> GetBorrowingsUtilised(ReportRequest r) =>
            Done(Borrowings(r).Where(b => b.RepaidAmount + b.TransferredAmount > 0).ToList());

        public Task<List<RemittancePayment>> GetEEFCOutstandings(ReportRequest r) =>
            Done(Payments(r, RemittancePaymentType.EEFC).Where(p => p.OutstandingValue > 0).ToList());

        /// <summary>
        /// Each total adds rows of every currency the request admits, counting a null outstanding
        /// as zero.
        /// </summary>
        public Task<TransactionHeader> GetTransactionTotal(ReportRequest r) => Done(new TransactionHeader
        {
            OrderOutstanding = Orders(r).Sum(o => o.OutstandingValue ?? 0),
            InvoiceOutstanding = Invoices(r).Sum(i => i.OutstandingValue ?? 0),
            ForwardOutstanding = Forwards(r).Sum(f => f.OutstandingAmount ?? 0),
            BorrowingOutstanding = Borrowings(r).Sum(b => b.OutstandingAmount ?? 0),
            AdvanceOutstanding = Payments(r, RemittancePaymentType.Advance).Sum(p => p.OutstandingValue ?? 0),
            EEFCOutstanding = Payments(r, RemittancePaymentType.EEFC).Sum(p => p.OutstandingValue ?? 0)
        });

        /// <summary>
        /// One series (group null) of order value by month and by quarter.
        /// </summary>
        public QuarterMonthChartData GetOrderChartData(ReportRequest r) =>
            QuarterMonth<QuarterMonthChartData>(null, Orders(r).Select(o => (o.OrderDate, (string)null, o.OrderValue)));

        /// <summary>
        /// As GetOrderChartData, with one series per currency.
        /// </summary>
        public QuarterMonthCurrencyChartData GetOrdersByCurrency(ReportRequest r) =>
            QuarterMonth<QuarterMonthCurrencyChartData>(null, Orders(r).Select(o => (o.OrderDate, Code(o.CurrencyId), o.OrderValue)));

        public Task<List<ChartData>> GetOrdersByTeam(ReportRequest r) =>
            Done(OrdersBy(r, db.MarketingUsers.ToDictionary(m => m.MarketingUserGuid, m => m.Name), o => o.MarketingUserGuid));

        public List<ChartData> GetOrdersByDivision(ReportRequest r) =>
            OrdersBy(r, db.CompanyDivisions.ToDictionary(d => d.CompanyDivisionGuid, d => d.DivisionName), o => o.CompanyDivisionGuid);

        public Task<List<ChartData>> GetOrdersByClient(ReportRequest r) =>
            Done(OrdersBy(r, db.Clients.ToDictionary(c => c.ClientGuid, c => c.ClientName), o => o.ClientGuid));

        /// <summary>
        /// Same grouping as GetOrdersByClient, summing outstanding rather than order value.
        /// </summary>
        public Task<List<ChartData>> GetOrdersByClientOutstanding(ReportRequest r) =>
            Done(OrdersBy(r, db.Clients.ToDictionary(c => c.ClientGuid, c => c.ClientName), o => o.ClientGuid, o => o.OutstandingValue));

        public List<ChartData> GetOrdersByClientCountry(ReportRequest r)
        {
            var countries = db.Countries.ToDictionary(c => c.CountryId, c => c.CountryName);
            // Clients map to their country's name; those with no country or an unknown one show as
            // Unassigned.
            return OrdersBy(r, db.Clients.ToDictionary(c => c.ClientGuid, c => c.CountryId is int id ? countries.GetValueOrDefault(id) : null), o => o.ClientGuid);
        }

        public Task<List<ChartData>> GetOrdersByProduct(ReportRequest r) =>
            Done(OrdersBy(r, db.Products.ToDictionary(p => p.ProductGuid, p => p.ProductName), o => o.ProductGuid));

        /// <summary>Projected exposure, actual orders, and actual less projected, by month and quarter.</summary>
        public Task<List<QuarterMonthChartData>> GetVarianceData(ReportRequest r)
        {
            // Projected exposure is dated on the first of its month, so a FromDate after the 1st
            // drops that month's projection while its later orders still count.
            var projected = Projected(r);
            // Actual orders take the same import sign as the projection, so both compare as net
            // figures.
            var actual = Orders(r).Select(o => (o.OrderDate, Code(o.CurrencyId), Sign(o.ContractType) * o.OrderValue)).ToList();
            // Variance adds actual and negated projection, so per month and currency it is actual
            // minus projected: 650 against 500 gives 150.
            return Done(new List<QuarterMonthChartData>
            {
                QuarterMonth<QuarterMonthChartData>("Projected", projected),
                QuarterMonth<QuarterMonthChartData>("Actual", actual),
                QuarterMonth<QuarterMonthChartData>("Variance", actual.Concat(projected.Select(p => (p.Date, p.Group, -p.Value))))
            });
        }

        /// <summary>
        /// Both sides are signed, so an import-only currency still gives a positive ratio;
        /// currencies with zero net exposure are dropped.
        /// </summary>
        public Task<List<ChartData>> GetHedgeRatio(ReportRequest r)
        {
            var cover = Cover(r);
            return Done(cover.Select(c => c.Label).Distinct().Where(l => Sum(cover, l, "Exposure") != 0)
                .Select(l => new ChartData { Label = l, Value = Ratio(Sum(cover, l, "Hedged"), Sum(cover, l, "Exposure")) }).ToList());
        }

        /// <summary>
        /// Projected exposure by its month against forwards outstanding by maturity; the forwards
        /// are also selected by maturity date, not deal date.
        /// </summary>
        public Task<CurrencyGroupDataList> GetHedgeAnticipatedByDateType(ReportRequest r) => Done(Nested<CurrencyGroupDataList>(
            Projected(r).Select(p => new P(p.Group, Period(p.Date, r), "Exposure", p.Value))
            .Concat(Forwards(r, f => f.MaturityDate).Select(f => new P(Code(f.CurrencyId), Period(f.MaturityDate, r), "Hedged", Sign(f.ContractType) * f.OutstandingAmount)))));

        /// <summary>
        /// Only orders with something outstanding; both the selection and the period use the due
        /// date, falling back to the order date.
        /// </summary>
        public Task<CurrencyGroupDataList> GetHedgeOrderByDateType(ReportRequest r) => Done(Nested<CurrencyGroupDataList>(
            Orders(r, o => o.DueDate ?? o.OrderDate).Where(o => o.OutstandingValue > 0)
            .SelectMany(o => Pair(Code(o.CurrencyId), Period(o.DueDate ?? o.OrderDate, r), Sign(o.ContractType) * o.OutstandingValue, Sign(o.ContractType) * o.HedgedValue))));

        /// <summary>
        /// The invoice counterpart of GetHedgeOrderByDateType, with the same due-date rule.
        /// </summary>
        public Task<CurrencyGroupDataList> GetHedgeInvoiceByDateType(ReportRequest r) => Done(Nested<CurrencyGroupDataList>(
            Invoices(r, i => i.DueDate ?? i.InvoiceDate).Where(i => i.OutstandingValue > 0)
            .SelectMany(i => Pair(Code(i.CurrencyId), Period(i.DueDate ?? i.InvoiceDate, r), Sign(i.ContractType) * i.OutstandingValue, Sign(i.ContractType) * i.HedgedValue))));

        /// <summary>By currency: open exposure and forwards and options outstanding, each by contract type.</summary>
        public Task<HedgeCurrencyGroupDataList> GetCurrencywiseHedge(ReportRequest r) => Done(Nested<HedgeCurrencyGroupDataList>(
            Orders(r).Select(o => new P(Code(o.CurrencyId), "Exposure", o.ContractType.ToString(), o.OutstandingValue))
            .Concat(Invoices(r).Select(i => new P(Code(i.CurrencyId), "Exposure", i.ContractType.ToString(), i.OutstandingValue)))
            .Concat(Forwards(r).Select(f => new P(Code(f.CurrencyId), f.ForwardType.ToString(), f.ContractType.ToString(), f.OutstandingAmount)))));

        public async Task<HedgeCurrencyGroupDataList> GetCurrencywiseHedgeMTM(ReportRequest r)
        {
            await LoadRates();
            // An export forward at 83.50 with 1000 outstanding and a live bid of 83.00 marks at
            // 500; an import at the same figures at −500; a forward whose maturity has no quote
            // marks at zero.
            return Nested<HedgeCurrencyGroupDataList>(Forwards(r).Select(f => new P(Code(f.CurrencyId), f.ForwardType.ToString(), f.ContractType.ToString(), Mtm(f))));
        }

        /// <summary>
        /// Outstanding borrowings per currency, one series per borrowing category.
        /// </summary>
        public Task<List<ChartData>> GetBorrowingsByCurrency(ReportRequest r) =>
            Done(Chart(Borrowings(r), b => Code(b.CurrencyId), b => b.OutstandingAmount, b => b.Category.ToString()));

        /// <summary>
        /// Outstanding per currency, one series per forward type.
        /// </summary>
        public Task<List<ChartData>> GetForwardsOptionsByCurrency(ReportRequest r) =>
            Done(Chart(Forwards(r), f => Code(f.CurrencyId), f => f.OutstandingAmount, f => f.ForwardType.ToString()));

        /// <summary>
        /// Only forwards with something outstanding, by period of maturity, one series per
        /// currency.
        /// </summary>
        public Task<List<ChartData>> GetForwardHedging(ReportRequest r) => Done(Chart(Forwards(r, f => f.MaturityDate).Where(f => f.OutstandingAmount > 0),
            f => Period(f.MaturityDate, r), f => f.OutstandingAmount, f => Code(f.CurrencyId)));

        /// <summary>
        /// Two points per forward, so each currency shows utilised and cancelled side by side.
        /// </summary>
        public Task<List<ChartData>> GetForwardsUtilisedCancelledByCurrency(ReportRequest r) => Done(Chart(Forwards(r).SelectMany(f => new[]
        {
            new P(null, Code(f.CurrencyId), "Utilised", f.UtilisedAmount), new P(null, Code(f.CurrencyId), "Cancelled", f.CancelledAmount)
        })));

        /// <summary>
        /// The three bank reports differ only in which forward amount they sum.
        /// </summary>
        public Task<HedgeCurrencyGroupDataList> GetForwardOptionOutstandingsByBank(ReportRequest r) => ByBank(r, f => f.OutstandingAmount);

        public Task<HedgeCurrencyGroupDataList> GetForwardOptionUtilisedByBank(ReportRequest r) => ByBank(r, f => f.UtilisedAmount);

        public Task<HedgeCurrencyGroupDataList> GetForwardOptionCancelledByBank(ReportRequest r) => ByBank(r, f => f.CancelledAmount);

        public async Task<List<ChartData>> GetForwardMTMLimitByBank(ReportRequest r)
        {
            await LoadRates();
            var names = BankNames();
            // Banks with no forwards still appear through their limit; forwards without a known
            // bank collect under Unassigned, which has no limit.
            return Chart(Forwards(r).Select(f => new P(null, Of(names, f.BankGuid), "MTM", Mtm(f)))
                .Concat(Banks(r).Select(b => new P(null, Of(names, b.BankGuid), "Limit", b.ForwardLimit))));
        }

        /// <summary>Borrowings outstanding in INR (at their own exchange rate, else live spot) against each bank's borrowing limit.</summary>
        public async Task<List<ChartData>> GetBorrowingOutstandingLimitByBank(ReportRequest r)
        {
            await LoadRates();
            var names = BankNames();
            // A borrowing with neither its own exchange rate nor a live quote contributes nothing,
            // as the null product sums as zero; the quote's side follows the borrowing's contract
            // type.
            return Chart(Borrowings(r).Select(b => new P(null, Of(names, b.BankGuid), "Outstanding",
                    b.OutstandingAmount * (b.ExchangeRate ?? Rate(Code(b.CurrencyId), DateTime.Today, b.ContractType))))
                .Concat(Banks(r).Select(b => new P(null, Of(names, b.BankGuid), "Limit", b.BorrowingLimit))));
        }

        /// <summary>By currency and period of the due date: orders and invoices outstanding by contract type, borrowings to repay.</summary>
        public Task<CurrencyGroupDataList> GetCashflowData(ReportRequest r) => Done(Nested<CurrencyGroupDataList>(
            Orders(r, o => o.DueDate ?? o.OrderDate).Select(o => new P(Code(o.CurrencyId), Period(o.DueDate ?? o.OrderDate, r), o.ContractType.ToString(), o.OutstandingValue))
            .Concat(Invoices(r, i => i.DueDate ?? i.InvoiceDate).Select(i => new P(Code(i.CurrencyId), Period(i.DueDate ?? i.InvoiceDate, r), i.ContractType.ToString(), i.OutstandingValue)))
            .Concat(Borrowings(r, b => b.DueDate ?? b.BorrowingDate).Select(b => new P(Code(b.CurrencyId), Period(b.DueDate ?? b.BorrowingDate, r), "Borrowing", b.OutstandingAmount)))));

        public async Task<List<RiskManagementData>> GetRiskManagementData(ReportRequest r)
        {
            await LoadRates();
            var cover = Cover(r);
            // Cover's labels are currency codes, already sorted by Chart.
            return cover.Select(c => c.Label).Distinct().Select(l =>
            {
                decimal exposure = Sum(cover, l, "Exposure"), hedged = Sum(cover, l, "Hedged");
                // The spot side follows the net position: exposure 1000 and hedged 600 leave 400
                // unhedged, priced at the bid; a negative unhedged amount takes the ask. A
                // currency with no quote gets a null spot and a null UnhedgedValue.
                var spot = Rate(l, DateTime.Today, exposure - hedged < 0 ? ContractType.Import : ContractType.Export);
                return new RiskManagementData
                {
                    CurrencyCode = l, Exposure = exposure, Hedged = hedged, Unhedged = exposure - hedged,
                    HedgeRatio = Ratio(hedged, exposure), SpotRate = spot, UnhedgedValue = (exposure - hedged) * spot
                };
            }).ToList();
        }

        /// <summary>
        /// Realised gain or loss only, nested by currency, with a utilisation and a cancellation
        /// series per period.
        /// </summary>
        public Task<CurrencyGroupDataList> GetGainLossData(ReportRequest r) => Done(Nested<CurrencyGroupDataList>(Realisations(r)));

        public async Task<List<ChartData>> GetUnrealisedGainLossData(ReportRequest r)
        {
            await LoadRates();
            // Unrealised MTM per currency, one series per forward type.
            return Chart(Forwards(r), f => Code(f.CurrencyId), f => Mtm(f), f => f.ForwardType.ToString());
        }

        /// <summary>By currency: the budget, forward, realised and live spot rates, weighted by amount, and the gain or loss realised and unrealised.</summary>
        public async Task<List<GainLossData>> GetGainLossRates(ReportRequest r)
        {
            await LoadRates();
            var orders = Orders(r).ToLookup(o => Code(o.CurrencyId));
            var forwards = Forwards(r).ToLookup(f => Code(f.CurrencyId));
            var uses = Uses(r).ToLookup(u => Code(u.Forward.CurrencyId));
            var realised = Realisations(r).ToList();
            // Currencies with orders, forwards or deliveries are united and sorted; one missing
            // from a lookup gets null averages and zero sums. SpotRate uses the request's contract
            // type, else export, and Realised keeps the points of Realisations whose currency
            // matches.
            return orders.Select(g => g.Key).Union(forwards.Select(g => g.Key)).Union(uses.Select(g => g.Key)).OrderBy(c => c).Select(c => new GainLossData
            {
                CurrencyCode = c,
                BudgetRate = Average(orders[c], o => o.OrderValue, o => o.BudgetRate),
                ForwardRate = Average(forwards[c], f => f.ForwardAmount, f => f.ForwardRate),
                RealisedRate = Average(uses[c], u => u.Row.Amount, u => u.Row.Rate),
                SpotRate = Rate(c, DateTime.Today, r.ContractType ?? ContractType.Export),
                Realised = realised.Where(p => p.Outer == c).Sum(p => p.Value ?? 0),
                Unrealised = forwards[c].Sum(Mtm)
            }).ToList();
        }

        public async Task<GainLossList> GetTreasuryGainLoss(ReportRequest r)
        {
            // Built on GetGainLossRates, so it loads live rates too; Total is realised plus
            // unrealised.
            var data = await GetGainLossRates(r);
            var list = new GainLossList { Data = data, Realised = data.Sum(d => d.Realised), Unrealised = data.Sum(d => d.Unrealised) };
            list.Total = list.Realised + list.Unrealised;
            return list;
        }

        /// <summary>
        /// EEFC and advance payments outstanding per currency, one series per payment type.
        /// </summary>
        public Task<List<ChartData>> GetEEFCAndAdvance(ReportRequest r) => Done(Chart(
            Payments(r, RemittancePaymentType.EEFC).Concat(Payments(r, RemittancePaymentType.Advance)),
            p => Code(p.CurrencyId), p => p.OutstandingValue, p => p.RemittancePaymentType.ToString()));

        /// <summary>By period of maturity or due date: forwards and borrowings outstanding by currency.</summary>
        public Task<PeriodGroupReport> GetForwardBorrowingOutstandingSummary(ReportRequest r) => Done(Nested<PeriodGroupReport>(
            Forwards(r, f => f.MaturityDate).Where(f => f.OutstandingAmount > 0).Select(f => new P(Period(f.MaturityDate, r), Code(f.CurrencyId), "Forward", f.OutstandingAmount))
            .Concat(Borrowings(r, b => b.DueDate ?? b.BorrowingDate).Where(b => b.OutstandingAmount > 0)
                .Select(b => new P(Period(b.DueDate ?? b.BorrowingDate, r), Code(b.CurrencyId), "Borrowing", b.OutstandingAmount)))));

        /// <summary>By period of due date: invoices outstanding by currency and contract type.</summary>
        public Task<PeriodGroupReport> GetInvoiceOutstandingSummary(ReportRequest r) => Done(Nested<PeriodGroupReport>(
            Invoices(r, i => i.DueDate ?? i.InvoiceDate).Where(i => i.OutstandingValue > 0)
            .Select(i => new P(Period(i.DueDate ?? i.InvoiceDate, r), Code(i.CurrencyId), i.ContractType.ToString(), i.OutstandingValue))));
    }
}
