using System;
using System.Collections.Generic;
using System.Linq;
using LanneDor.MELTANIA.Common;
using LanneDor.MELTANIA.DataAccessObjects;
using LanneDor.MELTANIA.ViewModels;

namespace LanneDor.MELTANIA.BusinessObjects
{
    /// <summary>
    /// The derived amounts of the transaction records, summed from their linked rows: what an order has shipped,
    /// invoiced, hedged and received (not counting payments linked to an advance, whose money the advance brought);
    /// what an invoice has received and hedged; what a forward has allocated, utilised and cancelled; what a borrowing
    /// has repaid and transferred; what an advance or EEFC payment has used up; and what remains outstanding of each.
    /// </summary>
    public static class TransactionCalc
    {
        private static Dictionary<Guid, decimal> SumBy<T>(IEnumerable<T> rows, Func<T, Guid?> key, Func<T, decimal> value)
        {
            return rows.Where(r => key(r).HasValue).GroupBy(r => key(r).Value).ToDictionary(g => g.Key, g => g.Sum(value));
        }

        private static decimal Of(Dictionary<Guid, decimal> sums, Guid? id)
        {
            return id.HasValue && sums.TryGetValue(id.Value, out var value) ? value : 0;
        }

        /// <summary>An order is outstanding until it is invoiced.</summary>
        public static List<Order> Calc(this MeltaniaContext db, List<Order> orders)
        {
            var ids = orders.Select(o => o.OrderGuid).ToList();
            var shipped = SumBy(db.Shipments.Where(s => ids.Contains(s.OrderGuid)).ToList(), s => s.OrderGuid, s => s.ShipmentValue);
            var invoiced = SumBy(db.Invoices.Where(i => ids.Contains(i.OrderGuid)).ToList(), i => i.OrderGuid, i => i.InvoiceValue);
            var hedged = SumBy(db.ForwardItems.Where(i => ids.Contains(i.OrderGuid)).ToList(), i => i.OrderGuid, i => i.Amount);
            var received = SumBy(db.RemittancePayments.Where(r => ids.Contains(r.OrderGuid) && r.LinkRemittancePaymentGuid == null).ToList(), r => r.OrderGuid, r => r.RemittancePaymentValue);
            foreach (var order in orders)
            {
                order.ShippedValue = Of(shipped, order.OrderGuid);
                order.InvoicedValue = Of(invoiced, order.OrderGuid);
                order.HedgedValue = Of(hedged, order.OrderGuid);
                order.ReceivedValue = Of(received, order.OrderGuid);
                order.OutstandingValue = order.OrderValue - order.InvoicedValue;
            }
            return orders;
        }

        /// <summary>An invoice is outstanding until it is paid.</summary>
        public static List<Invoice> Calc(this MeltaniaContext db, List<Invoice> invoices)
        {
            var ids = invoices.Select(i => i.InvoiceGuid).ToList();
            var received = SumBy(db.RemittancePayments.Where(r => ids.Contains(r.InvoiceGuid)).ToList(), r => r.InvoiceGuid, r => r.RemittancePaymentValue);
            var hedged = SumBy(db.Utilisations.Where(u => ids.Contains(u.InvoiceGuid)).ToList(), u => u.InvoiceGuid, u => u.Amount);
            foreach (var invoice in invoices)
            {
                invoice.ReceivedValue = Of(received, invoice.InvoiceGuid);
                invoice.HedgedValue = Of(hedged, invoice.InvoiceGuid);
                invoice.OutstandingValue = invoice.InvoiceValue - invoice.ReceivedValue;
            }
            return invoices;
        }

        /// <summary>A forward is outstanding until it is utilised or cancelled.</summary>
        public static List<Forward> Calc(this MeltaniaContext db, List<Forward> forwards)
        {
            var ids = forwards.Select(f => f.ForwardGuid).ToList();
            var allocated = SumBy(db.ForwardItems.Where(i => ids.Contains(i.ForwardGuid)).ToList(), i => i.ForwardGuid, i => i.Amount);
            var utilised = SumBy(db.Utilisations.Where(u => ids.Contains(u.ForwardGuid)).ToList(), u => u.ForwardGuid, u => u.Amount);
            var cancelled = SumBy(db.Cancellations.Where(c => ids.Contains(c.ForwardGuid)).ToList(), c => c.ForwardGuid, c => c.Amount);
            foreach (var forward in forwards)
            {
                forward.AllocatedAmount = Of(allocated, forward.ForwardGuid);
                forward.UtilisedAmount = Of(utilised, forward.ForwardGuid);
                forward.CancelledAmount = Of(cancelled, forward.ForwardGuid);
                forward.OutstandingAmount = forward.ForwardAmount - forward.UtilisedAmount - forward.CancelledAmount;
            }
            return forwards;
        }

        /// <summary>A borrowing is outstanding until it is repaid or transferred to another borrowing.</summary>
        public static List<Borrowing> Calc(this MeltaniaContext db, List<Borrowing> borrowings)
        {
            var ids = borrowings.Select(b => b.BorrowingGuid).ToList();
            var repaid = SumBy(db.RemittancePayments.Where(r => ids.Contains(r.BorrowingGuid)).ToList(), r => r.BorrowingGuid, r => r.RemittancePaymentValue);
            var transferred = SumBy(db.Borrowings.Where(b => ids.Contains(b.TransferBorrowingGuid)).ToList(), b => b.TransferBorrowingGuid, b => b.Amount);
            foreach (var borrowing in borrowings)
            {
                borrowing.RepaidAmount = Of(repaid, borrowing.BorrowingGuid);
                borrowing.TransferredAmount = Of(transferred, borrowing.BorrowingGuid);
                borrowing.OutstandingAmount = borrowing.Amount - borrowing.RepaidAmount - borrowing.TransferredAmount;
            }
            return borrowings;
        }

        /// <summary>An advance or EEFC payment is outstanding until payments linked to it use it up.</summary>
        public static List<RemittancePayment> Calc(this MeltaniaContext db, List<RemittancePayment> payments)
        {
            var ids = payments.Select(p => p.RemittancePaymentGuid).ToList();
            var utilised = SumBy(db.RemittancePayments.Where(r => ids.Contains(r.LinkRemittancePaymentGuid)).ToList(), r => r.LinkRemittancePaymentGuid, r => r.RemittancePaymentValue);
            foreach (var payment in payments)
            {
                payment.UtilisedValue = Of(utilised, payment.RemittancePaymentGuid);
                payment.OutstandingValue = payment.RemittancePaymentValue - payment.UtilisedValue;
            }
            return payments;
        }
    }
}
