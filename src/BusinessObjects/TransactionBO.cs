/*
 * Reads and writes trading records through the shared MeltaniaContext: orders with shipments,
 * invoices, forwards with items, utilisations and cancellations, borrowings and remittance
 * payments. List screens load a whole table into memory and pass it through Filter, which applies
 * the optional TableRequest criteria and sorts newest first; db.Calc then runs on the result.
 * Picker lists run Calc first, so that Pick can test the outstanding amounts. Orders and forwards
 * are saved before their children, which then take the parent's key, and deleting either one
 * removes its children before the parent. Done wraps results that are already computed as
 * completed tasks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LanneDor.MELTANIA.BusinessObjects.Interfaces;
using LanneDor.MELTANIA.Common;
using LanneDor.MELTANIA.DataAccessObjects;
using LanneDor.MELTANIA.ViewModels;

namespace LanneDor.MELTANIA.BusinessObjects
{
    /// <summary>
    /// Orders, invoices, forwards, borrowings and remittance payments of the signed-in user's master company. The derived
    /// amounts come from TransactionCalc; a picker lists the company's records that are still outstanding, plus the one the
    /// edit form already links.
    /// </summary>
    public class TransactionBO : ITransaction
    {
        private readonly MeltaniaContext db;

        public TransactionBO(MeltaniaContext context)
        {
            db = context;
        }

        /// <summary>The rows a POST table asks for: company, contract type, currency, main date and number.</summary>
        private static List<T> Filter<T>(IEnumerable<T> rows, TableRequest r, Func<T, Guid?> company, Func<T, ContractType> type, Func<T, int> currency, Func<T, DateTime> date, Func<T, string> number)
        {
            // Each criterion is skipped when it is not set: a null or empty company guid, a null
            // contract type, a null or zero currency, null dates or an empty search. FromDate
            // counts from the start of its day, and ToDate takes in its whole day, because rows
            // must fall before the midnight that follows it; a ToDate of day D at 10:30 admits a
            // row dated late on day D. The search matches anywhere in the number, ignoring case,
            // and a null number counts as empty.
            return rows.Where(x => (r.CompanyGuid == null || r.CompanyGuid == Guid.Empty || company(x) == r.CompanyGuid)
                    && (r.ContractType == null || type(x) == r.ContractType) && (r.CurrencyId == null || r.CurrencyId == 0 || currency(x) == r.CurrencyId)
                    && (r.FromDate == null || date(x) >= r.FromDate.Value.Date) && (r.ToDate == null || date(x) < r.ToDate.Value.Date.AddDays(1))
                    && (string.IsNullOrEmpty(r.Search) || (number(x) ?? "").Contains(r.Search, StringComparison.OrdinalIgnoreCase)))
                .OrderByDescending(date).ToList();
        }

        private static List<T> Pick<T>(List<T> rows, Func<T, decimal?> outstanding, Func<T, Guid?> id, Guid keep)
        {
            // A null outstanding fails the > 0 test, so such a row is kept only when it is the
            // keep row.
            return rows.Where(x => outstanding(x) > 0 || id(x) == keep).ToList();
        }

        /// <summary>
        /// The work is already done by the time the task is returned; the caller awaits a completed
        /// task.
        /// </summary>
        private static Task<T> Done<T>(T value) => Task.FromResult(value);

        public List<Company> GetCompanyList() => db.Companies.OrderBy(c => c.CompanyName).ToList();

        public List<User> GetUsers() => db.Users.OrderBy(u => u.FirstName).ThenBy(u => u.LastName).ToList();

        /// <summary>
        /// Like the lookups below it, this filters on one key in the query and sorts by name.
        /// </summary>
        public List<Client> GetClients(Guid companyGuid, ClientType clientType) =>
            db.Clients.Where(c => c.CompanyGuid == companyGuid && c.ClientType == clientType).OrderBy(c => c.ClientName).ToList();

        public List<Brand> GetBrands(Guid companyGuid) => db.Brands.Where(b => b.CompanyGuid == companyGuid).OrderBy(b => b.BrandName).ToList();

        public List<Product> GetProductsByCompanyId(Guid companyGuid) => db.Products.Where(p => p.CompanyGuid == companyGuid).OrderBy(p => p.ProductName).ToList();

        public List<Product> GetProductsByBrandId(Guid brandGuid) => db.Products.Where(p => p.BrandGuid == brandGuid).OrderBy(p => p.ProductName).ToList();

        public List<Bank> GetBanks(Guid companyGuid) => db.Banks.Where(b => b.CompanyGuid == companyGuid).OrderBy(b => b.BankName).ToList();

        public List<Vessel> GetVessels(Guid companyGuid) => db.Vessels.Where(v => v.CompanyGuid == companyGuid).OrderBy(v => v.VesselName).ToList();

        // Orders and their shipments

        public List<Order> GetOrders(TableRequest request) =>
            db.Calc(Filter(db.Orders.ToList(), request, o => o.CompanyGuid, o => o.ContractType, o => o.CurrencyId, o => o.OrderDate, o => o.OrderNo));

        public Task<List<Order>> GetOrderList(Guid companyGuid, ContractType type, DTable refType, Guid orderGuid)
        {
            // The OrderGuid clause brings in the linked order even when it belongs to another
            // company or contract type, so Pick can still keep it.
            var orders = db.Calc(db.Orders.Where(o => (o.CompanyGuid == companyGuid && o.ContractType == type) || o.OrderGuid == orderGuid).ToList());
            return Done(Pick(orders, o => o.OutstandingValue, o => o.OrderGuid, orderGuid));
        }

        public List<RemittancePayment> GetEEFCList(Guid companyGuid, Guid remittancePaymentGuid)
        {
            // EEFC payments of the company, plus the linked payment of any type or company.
            var payments = db.Calc(db.RemittancePayments.Where(r => (r.CompanyGuid == companyGuid && r.RemittancePaymentType == RemittancePaymentType.EEFC) || r.RemittancePaymentGuid == remittancePaymentGuid).ToList());
            return Pick(payments, r => r.OutstandingValue, r => r.RemittancePaymentGuid, remittancePaymentGuid);
        }

        public Order GetOrderById(Guid orderGuid)
        {
            var order = db.GetById<Order>(orderGuid).FirstOrDefault();
            // Shipments come from a separate query, ordered by ShipmentDate.
            if (order != null) { order.Shipments = GetShipmentList(orderGuid).Result; }
            return order;
        }

        /// <summary>
        /// The same lookup as GetOrderById, run through Calc but without loading shipments.
        /// </summary>
        public Task<Order> GetOrderCalc(Guid orderGuid) => Done(db.Calc(db.GetById<Order>(orderGuid).ToList()).FirstOrDefault());

        public Task<Order> SaveOrder(Order model)
        {
            // A null shipment list counts as empty.
            var shipments = model.Shipments ?? new List<Shipment>();
            var order = db.Save(model);
            // The children take OrderGuid from the order that db.Save returned, not from the
            // posted model.
            shipments.ForEach(s => s.OrderGuid = order.OrderGuid);
            // Each shipment is saved on its own and the saved objects replace the posted list;
            // stored shipments left out of the post stay in place.
            order.Shipments = shipments.Select(db.Save).ToList();
            return Done(order);
        }

        public bool DeleteOrder(Guid orderGuid)
        {
            // Shipments are queued on the context for removal before db.Delete removes the order.
            db.Shipments.RemoveRange(db.Shipments.Where(s => s.OrderGuid == orderGuid));
            return db.Delete<Order>(orderGuid);
        }

        /// <summary>
        /// Oldest shipment first.
        /// </summary>
        public Task<List<Shipment>> GetShipmentList(Guid orderGuid) => Done(db.Shipments.Where(s => s.OrderGuid == orderGuid).OrderBy(s => s.ShipmentDate).ToList());

        public Task<bool> DeleteShipment(Guid shipmentGuid) => Done(db.Delete<Shipment>(shipmentGuid));

        // Invoices

        public Task<List<Invoice>> GetInvoices(TableRequest request) =>
            Done(db.Calc(Filter(db.Invoices.ToList(), request, i => i.CompanyGuid, i => i.ContractType, i => i.CurrencyId, i => i.InvoiceDate, i => i.InvoiceNo)));

        public Task<List<Invoice>> GetInvoiceList(Guid companyGuid, ContractType contractType, Guid invoiceGuid)
        {
            // As with orders, the linked invoice joins from any company or contract type before
            // Pick drops invoices that are fully settled.
            var invoices = db.Calc(db.Invoices.Where(i => (i.CompanyGuid == companyGuid && i.ContractType == contractType) || i.InvoiceGuid == invoiceGuid).ToList());
            return Done(Pick(invoices, i => i.OutstandingValue, i => i.InvoiceGuid, invoiceGuid));
        }

        public Task<Invoice> GetInvoiceById(Guid invoiceGuid) => Done(db.GetById<Invoice>(invoiceGuid).FirstOrDefault());

        public Task<Invoice> GetInvoiceCalc(Guid invoiceGuid) => Done(db.Calc(db.GetById<Invoice>(invoiceGuid).ToList()).FirstOrDefault());

        /// <summary>An invoice is raised against an order, in its currency.</summary>
        public Task<Invoice> SaveInvoice(Invoice model)
        {
            // Without an OrderGuid, or when the guid names no order, the posted values are saved
            // as they are.
            var order = model.OrderGuid.HasValue ? db.GetById<Order>(model.OrderGuid.Value).FirstOrDefault() : null;
            if (order != null)
            {
                // The order's contract type and currency always replace the posted ones, but the
                // company is filled in only when none was posted.
                model.CompanyGuid ??= order.CompanyGuid;
                model.ContractType = order.ContractType;
                model.CurrencyId = order.CurrencyId;
            }
            return Done(db.Save(model));
        }

        public Task<bool> DeleteInvoice(Guid invoiceGuid) => Done(db.Delete<Invoice>(invoiceGuid));

        // Forwards and options, their items, utilisations and cancellations

        public List<Forward> GetForwards(ForwardType? forwardType, TableRequest request)
        {
            // Both null and ForwardType.Nil mean every type. The type is filtered in the query and
            // the TableRequest criteria in memory.
            var forwards = db.Forwards.Where(f => forwardType == null || forwardType == ForwardType.Nil || f.ForwardType == forwardType).ToList();
            return db.Calc(Filter(forwards, request, f => f.CompanyGuid, f => f.ContractType, f => f.CurrencyId, f => f.DealDate, f => f.DealNo));
        }

        public Task<List<Forward>> GetForwardList(Guid companyGuid, ContractType contractType, Guid refGuid, DTable refType, Guid forwardGuid)
        {
            var forwards = db.Calc(db.Forwards.Where(f => (f.CompanyGuid == companyGuid && f.ContractType == contractType) || f.ForwardGuid == forwardGuid).ToList());
            // Forwards are picked by OutstandingAmount, not by OutstandingValue.
            return Done(Pick(forwards, f => f.OutstandingAmount, f => f.ForwardGuid, forwardGuid));
        }

        public Task<List<ForwardItem>> GetForwardItemList(Guid? companyGuid, Guid? orderGuid, ContractType? contractType, Guid? forwardItemGuid)
        {
            // An empty order guid turns the order filter off, just as null does.
            var order = orderGuid == Guid.Empty ? null : orderGuid;
            // First collects the guids of the forwards that match company and contract type, each
            // of which is optional; a null for both takes every forward.
            var forwards = db.Forwards.Where(f => (companyGuid == null || f.CompanyGuid == companyGuid) && (contractType == null || f.ContractType == contractType)).Select(f => f.ForwardGuid).ToList();
            // Items are kept when their forward is among those collected and, when an order is
            // given, they belong to it; the item forwardItemGuid is added whatever its forward or
            // order.
            return Done(db.ForwardItems.Where(i => (forwards.Contains(i.ForwardGuid) && (order == null || i.OrderGuid == order)) || i.ForwardItemGuid == forwardItemGuid).ToList());
        }

        public Task<List<Forward>> GetForwardOutstandingList(Guid companyGuid, ContractType contractType, int currencyId)
        {
            // The currency must match exactly here, unlike in Filter, where zero means any
            // currency.
            var forwards = db.Calc(db.Forwards.Where(f => f.CompanyGuid == companyGuid && f.ContractType == contractType && f.CurrencyId == currencyId).ToList());
            // Unlike Pick, no linked row is kept; the forward with the earliest maturity comes
            // first.
            return Done(forwards.Where(f => f.OutstandingAmount > 0).OrderBy(f => f.MaturityDate).ToList());
        }

        public Forward GetForwardById(Guid forwardGuid)
        {
            var forward = db.GetById<Forward>(forwardGuid).FirstOrDefault();
            // Items come from a separate query, in no set order.
            if (forward != null) { forward.ForwardItems = GetForwardItems(forwardGuid).Result; }
            return forward;
        }

        public Task<Forward> GetForwardCalc(Guid forwardGuid) => Done(db.Calc(db.GetById<Forward>(forwardGuid).ToList()).FirstOrDefault());

        public Task<Forward> SaveForward(Forward model)
        {
            var items = model.ForwardItems ?? new List<ForwardItem>();
            // Saved before its items, which then take ForwardGuid from the saved forward; stored
            // items left out of the post stay in place.
            var forward = db.Save(model);
            items.ForEach(i => i.ForwardGuid = forward.ForwardGuid);
            forward.ForwardItems = items.Select(db.Save).ToList();
            return Done(forward);
        }

        /// <summary>The forward goes with its items, utilisations and cancellations.</summary>
        public bool DeleteForward(Guid forwardGuid)
        {
            // All three child sets are queued for removal by ForwardGuid before the forward itself
            // is deleted.
            db.ForwardItems.RemoveRange(db.ForwardItems.Where(i => i.ForwardGuid == forwardGuid));
            db.Utilisations.RemoveRange(db.Utilisations.Where(u => u.ForwardGuid == forwardGuid));
            db.Cancellations.RemoveRange(db.Cancellations.Where(c => c.ForwardGuid == forwardGuid));
            return db.Delete<Forward>(forwardGuid);
        }

        public Task<bool> DeleteForwardItem(Guid forwardItemGuid) => Done(db.Delete<ForwardItem>(forwardItemGuid));

        public Task<List<ForwardItem>> GetForwardItems(Guid forwardGuid) => Done(db.ForwardItems.Where(i => i.ForwardGuid == forwardGuid).ToList());

        /// <summary>
        /// Oldest utilisation first.
        /// </summary>
        public List<Utilisation> GetUtilisations(Guid forwardGuid) => db.Utilisations.Where(u => u.ForwardGuid == forwardGuid).OrderBy(u => u.UtilisationDate).ToList();

        public Utilisation GetUtilisationById(Guid utilisationGuid) => db.GetById<Utilisation>(utilisationGuid).FirstOrDefault();

        public Utilisation SaveUtilisation(Utilisation model) => db.Save(model);

        public bool DeleteUtilisation(Guid utilisationGuid) => db.Delete<Utilisation>(utilisationGuid);

        /// <summary>
        /// Oldest cancellation first.
        /// </summary>
        public Task<List<Cancellation>> GetCancellations(Guid forwardGuid) => Done(db.Cancellations.Where(c => c.ForwardGuid == forwardGuid).OrderBy(c => c.CancellationDate).ToList());

        public Cancellation GetCancellationById(Guid cancellationGuid) => db.GetById<Cancellation>(cancellationGuid).FirstOrDefault();

        public Cancellation SaveCancellation(Cancellation model) => db.Save(model);

        public bool DeleteCancellation(Guid cancellationGuid) => db.Delete<Cancellation>(cancellationGuid);

        // Borrowings; a transfer is a new borrowing whose TransferBorrowingGuid is the one it takes over from

        public List<Borrowing> GetBorrowings(TableRequest request) =>
            db.Calc(Filter(db.Borrowings.ToList(), request, b => b.CompanyGuid, b => b.ContractType, b => b.CurrencyId, b => b.BorrowingDate, b => b.LoanNo));

        public Task<List<Borrowing>> GetBorrowingList(Guid companyGuid, ContractType contractType, Guid orderGuid, TransactionType category, Guid borrowingGuid, DateTime? date = null)
        {
            // An empty orderGuid and TransactionType.Nil each turn their filter off; the linked
            // borrowing joins whatever the filters say.
            var borrowings = db.Calc(db.Borrowings.Where(b => (b.CompanyGuid == companyGuid && b.ContractType == contractType && (orderGuid == Guid.Empty || b.OrderGuid == orderGuid)
                && (category == TransactionType.Nil || b.Category == category)) || b.BorrowingGuid == borrowingGuid).ToList());
            // When a date is given, only borrowings taken on or before it stay, except the linked
            // one: with a date on the 10th, a borrowing of the 11th drops out unless it is
            // borrowingGuid. Pick then drops borrowings that are fully repaid.
            return Done(Pick(borrowings.Where(b => date == null || b.BorrowingDate <= date || b.BorrowingGuid == borrowingGuid).ToList(), b => b.OutstandingAmount, b => b.BorrowingGuid, borrowingGuid));
        }

        public List<Borrowing> GetBorrowingListForOutstanding(Guid companyGuid, TransactionType category, TransactionType transferCategory, Guid borrowingGuid)
        {
            // Filters by company and category only, with no contract type, order or date; the
            // linked borrowing joins from anywhere.
            var borrowings = db.Calc(db.Borrowings.Where(b => (b.CompanyGuid == companyGuid && b.Category == category) || b.BorrowingGuid == borrowingGuid).ToList());
            return Pick(borrowings, b => b.OutstandingAmount, b => b.BorrowingGuid, borrowingGuid);
        }

        public Borrowing GetBorrowingById(Guid borrowingGuid) => db.GetById<Borrowing>(borrowingGuid).FirstOrDefault();

        public Task<Borrowing> GetBorrowingCalc(Guid borrowingGuid) => Done(db.Calc(db.GetById<Borrowing>(borrowingGuid).ToList()).FirstOrDefault());

        /// <summary>The borrowing a transfer takes over from (or the one given, if it is no transfer), with its outstanding.</summary>
        public Task<Borrowing> GetBorrowingTransferOutstanding(Guid borrowingGuid)
        {
            var borrowing = GetBorrowingById(borrowingGuid);
            // A borrowing B2 whose TransferBorrowingGuid is B1 yields B1 calculated. A missing
            // borrowing falls back to the given guid, and the result is null when that guid
            // matches nothing.
            return GetBorrowingCalc(borrowing?.TransferBorrowingGuid ?? borrowingGuid);
        }

        public Borrowing SaveBorrowing(Borrowing model) => db.Save(model);

        public bool DeleteBorrowing(Guid borrowingGuid) => db.Delete<Borrowing>(borrowingGuid);

        // Remittance payments

        public List<RemittancePayment> GetRemittancePayments(Guid refGuid, DTable refType, int remittancePaymentType)
        {
            // A type of 0 means every type; any other value is compared with the enum's numeric
            // value.
            var rows = db.RemittancePayments.Where(r => remittancePaymentType == 0 || (int)r.RemittancePaymentType == remittancePaymentType);
            // refType decides which link refGuid is matched against; any other table value treats
            // refGuid as a company guid.
            rows = refType switch
            {
                DTable.Orders => rows.Where(r => r.OrderGuid == refGuid),
                DTable.Invoice => rows.Where(r => r.InvoiceGuid == refGuid),
                DTable.Borrowing => rows.Where(r => r.BorrowingGuid == refGuid),
                DTable.RemittancePayment => rows.Where(r => r.LinkRemittancePaymentGuid == refGuid),
                _ => rows.Where(r => r.CompanyGuid == refGuid)
            };
            // Sorted in memory after Calc, oldest payment first.
            return db.Calc(rows.ToList()).OrderBy(r => r.PaymentDate).ToList();
        }

        public Task<List<RemittancePayment>> GetAdvanceRemittancePayments(Guid orderGuid, Guid linkRemittancePaymentGuid)
        {
            // Advance payments of the order, plus the linked payment whatever its order or type.
            var payments = db.Calc(db.RemittancePayments.Where(r => (r.OrderGuid == orderGuid && r.RemittancePaymentType == RemittancePaymentType.Advance) || r.RemittancePaymentGuid == linkRemittancePaymentGuid).ToList());
            return Done(Pick(payments, r => r.OutstandingValue, r => r.RemittancePaymentGuid, linkRemittancePaymentGuid));
        }

        /// <summary>
        /// Serves both EEFC views: the type is filtered in the query and the TableRequest criteria
        /// in memory, newest first.
        /// </summary>
        private List<RemittancePayment> EEFC(TableRequest request) =>
            db.Calc(Filter(db.RemittancePayments.Where(r => r.RemittancePaymentType == RemittancePaymentType.EEFC).ToList(), request,
                r => r.CompanyGuid, r => r.ContractType, r => r.CurrencyId, r => r.PaymentDate, r => r.ReferenceNo));

        public Task<List<RemittancePayment>> GetEEFCRemittancePayments(TableRequest request) => Done(EEFC(request));

        /// <summary>
        /// Keeps only rows with outstanding above zero, and unlike Pick it makes no exception for a
        /// linked row.
        /// </summary>
        public Task<List<RemittancePayment>> GetEEFCOutstandings(TableRequest request) => Done(EEFC(request).Where(r => r.OutstandingValue > 0).ToList());

        /// <summary>The payment with the order and the payment it is linked to, as the edit form posts them back.</summary>
        public RemittancePayment GetRemittancePaymentById(Guid remittancePaymentGuid)
        {
            var payment = db.GetById<RemittancePayment>(remittancePaymentGuid).FirstOrDefault();
            if (payment == null) { return null; }
            // Each link is looked up only when its guid is set; a guid that names no row leaves
            // the property null.
            payment.Order = payment.OrderGuid.HasValue ? db.GetById<Order>(payment.OrderGuid.Value).FirstOrDefault() : null;
            payment.LinkRemittancePayment = payment.LinkRemittancePaymentGuid.HasValue ? db.GetById<RemittancePayment>(payment.LinkRemittancePaymentGuid.Value).FirstOrDefault() : null;
            return payment;
        }

        /// <summary>The order and the linked (advance or EEFC) payment travel as objects; the controller's children split sets them.</summary>
        public RemittancePayment SaveRemittancePayment(RemittancePayment model)
        {
            // A posted object wins over a posted guid; when the object is missing, the guid sent
            // with the model is kept.
            if (model.Order != null) { model.OrderGuid = model.Order.OrderGuid; }
            if (model.LinkRemittancePayment != null) { model.LinkRemittancePaymentGuid = model.LinkRemittancePayment.RemittancePaymentGuid; }
            return db.Save(model);
        }

        public bool DeleteRemittancePayment(Guid remittancePaymentGuid) => db.Delete<RemittancePayment>(remittancePaymentGuid);
    }
}
