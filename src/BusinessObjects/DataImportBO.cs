/*
 * Turns an uploaded sheet, already read into a DataTable, into entity models and hands them to the
 * admin and transaction saves. Read builds one model per row. It fills properties from same-named
 * columns through Parse and turns name or number columns into Guids or ids through the references
 * table; update kinds start each row from the stored record found by its number. Shipments and
 * forward items are grouped and saved through their parent order or forward, and exposure and
 * turnover rows are saved a company-year at a time. Saves run in row order, one after another.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using LanneDor.MELTANIA.BusinessObjects.Interfaces;
using LanneDor.MELTANIA.Common;
using LanneDor.MELTANIA.DataAccessObjects;
using LanneDor.MELTANIA.ViewModels;

namespace LanneDor.MELTANIA.BusinessObjects
{
    /// <summary>
    /// Imports the rows of an uploaded sheet through the admin and transaction saves. Each column goes to the field of
    /// its header name; a column naming another record (CompanyName, OrderNo, CurrencyCode...) is looked up to that
    /// record's Guid or id. Every row is read before any is saved, so a row that names a record that does not exist
    /// stops the import. The update kinds find each row's record by its number.
    /// </summary>
    public class DataImportBO : IDataImport
    {
        private readonly MeltaniaContext db;
        private readonly IAdmin admin;
        private readonly ITransaction transaction;
        /// <summary>
        /// Maps a column header, compared without case, to the model field it fills and to a lookup
        /// from the cell text to that record's key; a lookup returns null when no record has the
        /// text.
        /// </summary>
        private readonly Dictionary<string, (string Field, Func<string, object> Find)> references;

        public DataImportBO(MeltaniaContext context, IAdmin iAdmin, ITransaction iTransaction)
        {
            db = context;
            admin = iAdmin;
            transaction = iTransaction;
            // Each lookup closes over db and runs one query per cell; when several records share a
            // name, FirstOrDefault takes whichever the query returns first.
            references = new(StringComparer.OrdinalIgnoreCase)
            {
                ["CompanyName"] = ("CompanyGuid", v => db.Companies.Where(c => c.CompanyName == v).Select(c => c.CompanyGuid).FirstOrDefault()),
                ["DivisionName"] = ("CompanyDivisionGuid", v => db.CompanyDivisions.Where(c => c.DivisionName == v).Select(c => c.CompanyDivisionGuid).FirstOrDefault()),
                ["MarketingUserName"] = ("MarketingUserGuid", v => db.MarketingUsers.Where(c => c.Name == v).Select(c => c.MarketingUserGuid).FirstOrDefault()),
                ["ClientName"] = ("ClientGuid", v => db.Clients.Where(c => c.ClientName == v).Select(c => c.ClientGuid).FirstOrDefault()),
                ["BrandName"] = ("BrandGuid", v => db.Brands.Where(c => c.BrandName == v).Select(c => c.BrandGuid).FirstOrDefault()),
                ["ProductName"] = ("ProductGuid", v => db.Products.Where(c => c.ProductName == v).Select(c => c.ProductGuid).FirstOrDefault()),
                ["BankName"] = ("BankGuid", v => db.Banks.Where(c => c.BankName == v).Select(c => c.BankGuid).FirstOrDefault()),
                ["VesselName"] = ("VesselGuid", v => db.Vessels.Where(c => c.VesselName == v).Select(c => c.VesselGuid).FirstOrDefault()),
                ["OrderNo"] = ("OrderGuid", v => db.Orders.Where(c => c.OrderNo == v).Select(c => c.OrderGuid).FirstOrDefault()),
                ["InvoiceNo"] = ("InvoiceGuid", v => db.Invoices.Where(c => c.InvoiceNo == v).Select(c => c.InvoiceGuid).FirstOrDefault()),
                ["DealNo"] = ("ForwardGuid", v => db.Forwards.Where(c => c.DealNo == v).Select(c => c.ForwardGuid).FirstOrDefault()),
                ["LoanNo"] = ("BorrowingGuid", v => db.Borrowings.Where(c => c.LoanNo == v).Select(c => c.BorrowingGuid).FirstOrDefault()),
                ["CurrencyCode"] = ("CurrencyId", v => db.Currencies.Where(c => c.CurrencyCode == v).Select(c => (int?)c.CurrencyId).FirstOrDefault()),
                ["CountryCode"] = ("CountryId", v => db.Countries.Where(c => c.CountryCode == v).Select(c => (int?)c.CountryId).FirstOrDefault())
            };
        }

        /// <summary>
        /// Reads every row into a model: a new one, or with numberField the tenant's record of that number among records.
        /// A blank required reference column is refused like an unknown one.
        /// </summary>
        private List<T> Read<T>(DataTable dataTable, string numberField = null, IQueryable<T> records = null, string required = null) where T : Entity, new()
        {
            var models = new List<T>();
            for (var i = 0; i < dataTable.Rows.Count; i++)
            {
                var row = dataTable.Rows[i];
                // Messages count rows as the sheet does, with the header as row 1, so table row 0
                // is reported as row 2.
                var rowNo = i + 2;
                var model = new T();
                if (numberField != null)
                {
                    // A number cell that is missing or holds no string gives null; an unknown
                    // number ends the whole import before anything is saved.
                    var number = dataTable.Columns.Contains(numberField) ? row[numberField] as string : null;
                    // AsNoTracking gives a detached copy, so filling its fields here changes
                    // nothing stored until the save runs. records narrows the search, as it does
                    // for forwards of one type.
                    model = (records ?? db.Set<T>()).AsNoTracking().FirstOrDefault(e => EF.Property<string>(e, numberField) == number)
                        ?? throw new ExceptionEx($"Row {rowNo}: {numberField} '{number}' does not exist.");
                }
                foreach (DataColumn column in dataTable.Columns)
                {
                    // A cell that is not a string, such as DBNull, reads as empty.
                    var text = (row[column] as string)?.Trim() ?? "";
                    // Blank cells leave the field as it is: unset for a new row, the stored value
                    // for an update. The required column is read even when blank, so a blank
                    // reference there fails its lookup.
                    if (text == "" && !column.ColumnName.Equals(required, StringComparison.OrdinalIgnoreCase)) { continue; }
                    // A column that matches a property by name, without case, is parsed into it.
                    // Only a column with no such property is tried as a reference, and then only
                    // if the model has the reference's field; other columns are ignored.
                    var property = typeof(T).GetProperty(column.ColumnName, BindingFlags.IgnoreCase | BindingFlags.Public | BindingFlags.Instance);
                    if (property == null && references.TryGetValue(column.ColumnName, out var reference) && typeof(T).GetProperty(reference.Field) is PropertyInfo field)
                    {
                        // For example, a CompanyName cell sets CompanyGuid to that company's Guid,
                        // or stops the import with the row and the text.
                        field.SetValue(model, reference.Find(text) ?? throw new ExceptionEx($"Row {rowNo}: {column.ColumnName} '{text}' does not exist."));
                    }
                    else if (property != null)
                    {
                        property.SetValue(model, Parse(text, property.PropertyType, rowNo, column.ColumnName));
                    }
                }
                models.Add(model);
            }
            return models;
        }

        private static object Parse(string text, Type type, int rowNo, string column)
        {
            // Nullable properties parse as their underlying type.
            type = Nullable.GetUnderlyingType(type) ?? type;
            try
            {
                // Enums match names without case. Dates and other types are read in the invariant
                // culture, so the decimal point is '.' whatever the server's culture.
                return type.IsEnum ? Enum.Parse(type, text, true)
                    : type == typeof(Guid) ? Guid.Parse(text)
                    : type == typeof(DateTime) ? DateTime.Parse(text, CultureInfo.InvariantCulture)
                    : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is InvalidCastException || e is OverflowException)
            {
                // These four parse failures become one message naming the row, column, text and
                // type; other exceptions pass through.
                throw new ExceptionEx($"Row {rowNo}: {column} '{text}' is not a valid {type.Name}.");
            }
        }

        private static Task Each<T>(List<T> models, Action<T> save)
        {
            // Saves run synchronously in row order, and the returned task is already complete.
            models.ForEach(save);
            return Task.CompletedTask;
        }

        private static async Task EachAsync<T>(List<T> models, Func<T, Task> save)
        {
            // Each save is awaited before the next starts, so saves on the shared context never
            // overlap; one that throws stops the rows after it.
            foreach (var model in models) { await save(model); }
        }

        public Task ProcessOrderExcelData(DataTable dataTable) => EachAsync(Read<Order>(dataTable), transaction.SaveOrder);
        /// <summary>
        /// Update kinds start each row from the stored record with that number, so blank cells keep
        /// their stored values.
        /// </summary>
        public Task ProcessOrderUpdateExcelData(DataTable dataTable) => EachAsync(Read<Order>(dataTable, nameof(Order.OrderNo)), transaction.SaveOrder);
        /// <summary>
        /// A new shipment must name its order, because SaveShipments groups by the order's Guid.
        /// </summary>
        public Task ProcessShipmentExcelData(DataTable dataTable) => SaveShipments(Read<Shipment>(dataTable, required: "OrderNo"));
        public Task ProcessShipmentUpdateExcelData(DataTable dataTable) => SaveShipments(Read<Shipment>(dataTable, nameof(Shipment.ShipmentNo)));
        public Task ProcessInvoiceExcelData(DataTable dataTable) => EachAsync(Read<Invoice>(dataTable), transaction.SaveInvoice);
        public Task ProcessInvoiceUpdateExcelData(DataTable dataTable) => EachAsync(Read<Invoice>(dataTable, nameof(Invoice.InvoiceNo)), transaction.SaveInvoice);
        public Task ProcessForwardOptionExcelData(DataTable dataTable, ForwardType forwardType) => SaveForwards(Read<Forward>(dataTable), forwardType);
        /// <summary>
        /// Only forwards of the given type are searched, so a deal number of another type counts as
        /// unknown.
        /// </summary>
        public Task ProcessForwardOptionUpdateExcelData(DataTable dataTable, ForwardType forwardType) => SaveForwards(Read(dataTable, nameof(Forward.DealNo), db.Forwards.Where(f => f.ForwardType == forwardType)), forwardType);
        public Task ProcessForwardItemExcelData(DataTable dataTable, ForwardType forwardType) => SaveForwardItems(Read<ForwardItem>(dataTable, required: "DealNo"));
        /// <summary>
        /// Items are read fresh for both new and update imports; SaveForwardItems matches them to
        /// stored items by order.
        /// </summary>
        public Task ProcessForwardItemUpdateExcelData(DataTable dataTable, ForwardType forwardType) => SaveForwardItems(Read<ForwardItem>(dataTable, required: "DealNo"));
        public Task ProcessBorrowingExcelData(DataTable dataTable) => Each(Read<Borrowing>(dataTable), m => transaction.SaveBorrowing(m));
        public Task ProcessBorrowingUpdateExcelData(DataTable dataTable) => Each(Read<Borrowing>(dataTable, nameof(Borrowing.LoanNo)), m => transaction.SaveBorrowing(m));

        public Task ProcessRemittancePaymentExcelData(DataTable dataTable, RemittancePaymentType remittancePaymentType)
        {
            return Each(Read<RemittancePayment>(dataTable), m =>
            {
                // Every row takes the type passed in, whatever the sheet says.
                m.RemittancePaymentType = remittancePaymentType;
                transaction.SaveRemittancePayment(m);
            });
        }

        /// <summary>
        /// SaveCompany decides master status itself, so a sheet cannot make a company a master.
        /// </summary>
        public Task ProcessCompanyExcelData(DataTable dataTable) => Each(Read<Company>(dataTable), m => admin.SaveCompany(m));
        /// <summary>
        /// CompanyName is required, so a row reaches .Value only once its company has been found.
        /// </summary>
        public Task ProcessCompanyAddressExcelData(DataTable dataTable) => Each(Read<Address>(dataTable, required: "CompanyName"), m => admin.SaveCompanyAddress(m.CompanyGuid.Value, m));
        public Task ProcessCompanyDivisionExcelData(DataTable dataTable) => Each(Read<CompanyDivision>(dataTable, required: "CompanyName"), m => admin.SaveCompanyDivision(m.CompanyGuid.Value, m));
        public Task ProcessMarketingUserExcelData(DataTable dataTable) => Each(Read<MarketingUser>(dataTable, required: "DivisionName"), m => admin.SaveMarketingUser(m.CompanyDivisionGuid.Value, m));
        public Task ProcessClientExcelData(DataTable dataTable) => Each(Read<Client>(dataTable), m => admin.SaveClient(m));
        public Task ProcessBrandExcelData(DataTable dataTable) => Each(Read<Brand>(dataTable), m => admin.SaveBrand(m));
        public Task ProcessProductExcelData(DataTable dataTable) => Each(Read<Product>(dataTable), m => admin.SaveProduct(m));
        public Task ProcessBankExcelData(DataTable dataTable) => Each(Read<Bank>(dataTable), m => admin.SaveBank(m));
        public Task ProcessVesselExcelData(DataTable dataTable) => Each(Read<Vessel>(dataTable), m => admin.SaveVessel(m));

        /// <summary>A save replaces a company-year's rows, so the rows are saved a company-year at a time.</summary>
        public Task ProcessCompanyExposureExcelData(DataTable dataTable)
        {
            // Example: three rows for one company and year plus one for another year give two
            // saves, each replacing exactly that company-year's rows. Company-years absent from
            // the sheet keep theirs.
            return Each(Read<CompanyExposure>(dataTable, required: "CompanyName").GroupBy(m => (m.CompanyGuid.Value, m.Year)).ToList(), g => admin.SaveCompanyExposure(g.Key.Item1, g.Key.Year, g.ToList()));
        }

        public Task ProcessCompanyTurnoverExcelData(DataTable dataTable)
        {
            return Each(Read<CompanyTurnover>(dataTable, required: "CompanyName").GroupBy(m => (m.CompanyGuid.Value, m.Year)).ToList(), g => admin.SaveCompanyTurnover(g.Key.Item1, g.Key.Year, g.ToList()));
        }

        private async Task SaveForwards(List<Forward> forwards, ForwardType forwardType)
        {
            foreach (var forward in forwards)
            {
                // The forward type comes from the call, not from the sheet.
                forward.ForwardType = forwardType;
                await transaction.SaveForward(forward);
            }
        }

        /// <summary>Shipments are saved with their order.</summary>
        private async Task SaveShipments(List<Shipment> shipments)
        {
            foreach (var group in shipments.GroupBy(s => s.OrderGuid))
            {
                // Each order is loaded once, and its Shipments are set to exactly the group's rows
                // before SaveOrder. group.Key.Value requires every shipment to carry an order
                // Guid.
                var order = transaction.GetOrderById(group.Key.Value);
                order.Shipments = group.ToList();
                await transaction.SaveOrder(order);
            }
        }

        /// <summary>Items are saved with their forward; an item of an order the forward already allocates takes the new amount.</summary>
        private async Task SaveForwardItems(List<ForwardItem> items)
        {
            // DealNo is required, so each item carries its forward's Guid for the grouping.
            foreach (var group in items.GroupBy(i => i.ForwardGuid))
            {
                var forward = transaction.GetForwardById(group.Key.Value);
                foreach (var item in group)
                {
                    // An item for an order the stored forward already has takes that item's Guid,
                    // so the save updates it; otherwise the Guid is null and the item is new. Two
                    // sheet rows for one order both take the same Guid.
                    item.ForwardItemGuid = forward.ForwardItems.FirstOrDefault(e => e.OrderGuid == item.OrderGuid)?.ForwardItemGuid;
                }
                // The forward's item list becomes just this group's rows.
                forward.ForwardItems = group.ToList();
                await transaction.SaveForward(forward);
            }
        }
    }
}
