/*
 * Trade and treasury records of a company: orders with their shipments, invoices raised against
 * orders, hedge contracts (Forward) with their allocations to orders, utilisations and
 * cancellations, borrowings, remittances and payments, and HedgeCurrency as a per-currency
 * summary. Records link through nullable Guid keys such as OrderGuid, ForwardGuid, InvoiceGuid and
 * BorrowingGuid, and each main record names its currency by CurrencyId. The NotMapped decimals on
 * Order, Invoice, Forward, Borrowing and RemittancePayment are not columns; they hold figures
 * carried alongside the stored row.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using LanneDor.MELTANIA.Common;

namespace LanneDor.MELTANIA.ViewModels
{
    /// <summary>A company's export or import exposure with a client.</summary>
    public class Order : Entity
    {
        public Guid? OrderGuid { get; set; }
        public Guid? CompanyGuid { get; set; }
        public Guid? CompanyDivisionGuid { get; set; }
        public Guid? MarketingUserGuid { get; set; }
        public Guid? ClientGuid { get; set; }
        public Guid? BrandGuid { get; set; }
        public Guid? ProductGuid { get; set; }
        /// <summary>
        /// ContractType and OrderDate are non-nullable, so an order always has both; an omitted
        /// value falls to the enum's default and DateTime.MinValue.
        /// </summary>
        public ContractType ContractType { get; set; }
        public string OrderNo { get; set; }
        public DateTime OrderDate { get; set; }
        public DateTime? DueDate { get; set; }
        public int CurrencyId { get; set; }
        public decimal OrderValue { get; set; }
        public decimal? BudgetRate { get; set; }
        public string Remarks { get; set; }
        /// <summary>
        /// Shipments are held as a list of child rows, each of which points back through its own
        /// OrderGuid.
        /// </summary>
        public List<Shipment> Shipments { get; set; }
        /// <summary>
        /// None of these five values are stored; they are null unless something fills them before
        /// the order is returned.
        /// </summary>
        [NotMapped] public decimal? ShippedValue { get; set; }
        [NotMapped] public decimal? InvoicedValue { get; set; }
        [NotMapped] public decimal? HedgedValue { get; set; }
        [NotMapped] public decimal? ReceivedValue { get; set; }
        [NotMapped] public decimal? OutstandingValue { get; set; }
    }

    public class Shipment : Entity
    {
        public Guid? ShipmentGuid { get; set; }
        public Guid? OrderGuid { get; set; }
        /// <summary>
        /// VesselGuid is optional, so a shipment can be recorded without a vessel.
        /// </summary>
        public Guid? VesselGuid { get; set; }
        public string ShipmentNo { get; set; }
        public DateTime ShipmentDate { get; set; }
        public decimal ShipmentValue { get; set; }
    }

    /// <summary>Raised against an order, in its currency.</summary>
    public class Invoice : Entity
    {
        public Guid? InvoiceGuid { get; set; }
        public Guid? CompanyGuid { get; set; }
        /// <summary>
        /// OrderGuid is nullable, so an invoice can also be stored without an order.
        /// </summary>
        public Guid? OrderGuid { get; set; }
        public ContractType ContractType { get; set; }
        public string InvoiceNo { get; set; }
        public DateTime InvoiceDate { get; set; }
        public DateTime? DueDate { get; set; }
        public int CurrencyId { get; set; }
        public decimal InvoiceValue { get; set; }
        [NotMapped] public decimal? HedgedValue { get; set; }
        [NotMapped] public decimal? ReceivedValue { get; set; }
        [NotMapped] public decimal? OutstandingValue { get; set; }
    }

    /// <summary>A hedge contract with a bank: a forward or an option.</summary>
    public class Forward : Entity
    {
        public Guid? ForwardGuid { get; set; }
        public Guid? CompanyGuid { get; set; }
        public Guid? BankGuid { get; set; }
        /// <summary>
        /// ForwardType tells a forward from an option, and ContractType carries the trade
        /// direction.
        /// </summary>
        public ForwardType ForwardType { get; set; }
        public ContractType ContractType { get; set; }
        public string DealNo { get; set; }
        public DateTime DealDate { get; set; }
        /// <summary>
        /// MaturityFromDate is optional, while MaturityDate is always present.
        /// </summary>
        public DateTime? MaturityFromDate { get; set; }
        public DateTime MaturityDate { get; set; }
        public int CurrencyId { get; set; }
        public decimal ForwardAmount { get; set; }
        public decimal ForwardRate { get; set; }
        public decimal? SpotRate { get; set; }
        public decimal? Premium { get; set; }
        /// <summary>
        /// ForwardItems are the allocations of this contract to orders, each pointing back by
        /// ForwardGuid.
        /// </summary>
        public List<ForwardItem> ForwardItems { get; set; }
        /// <summary>
        /// Like Order's derived values, these four are not stored and are null until something
        /// fills them.
        /// </summary>
        [NotMapped] public decimal? AllocatedAmount { get; set; }
        [NotMapped] public decimal? UtilisedAmount { get; set; }
        [NotMapped] public decimal? CancelledAmount { get; set; }
        [NotMapped] public decimal? OutstandingAmount { get; set; }
    }

    /// <summary>Allocates part of a forward to an order.</summary>
    public class ForwardItem : Entity
    {
        public Guid? ForwardItemGuid { get; set; }
        public Guid? ForwardGuid { get; set; }
        public Guid? OrderGuid { get; set; }
        /// <summary>
        /// Amount is a required decimal; the allocation names no currency of its own.
        /// </summary>
        public decimal Amount { get; set; }
    }

    /// <summary>Delivery under a forward against an invoice or a payment.</summary>
    public class Utilisation : Entity
    {
        public Guid? UtilisationGuid { get; set; }
        public Guid? ForwardGuid { get; set; }
        /// <summary>
        /// Either key can be null, so a utilisation can point at an invoice, a payment or neither.
        /// </summary>
        public Guid? InvoiceGuid { get; set; }
        public Guid? RemittancePaymentGuid { get; set; }
        public DateTime UtilisationDate { get; set; }
        public decimal Amount { get; set; }
        /// <summary>
        /// Rate is optional, unlike Amount.
        /// </summary>
        public decimal? Rate { get; set; }
    }

    public class Cancellation : Entity
    {
        public Guid? CancellationGuid { get; set; }
        public Guid? ForwardGuid { get; set; }
        public DateTime CancellationDate { get; set; }
        public decimal Amount { get; set; }
        public decimal? Rate { get; set; }
        /// <summary>
        /// GainLoss is nullable, so a cancellation can be stored before its result is known.
        /// </summary>
        public decimal? GainLoss { get; set; }
    }

    /// <summary>A loan of a TransactionType category with a bank, optionally against an order.</summary>
    public class Borrowing : Entity
    {
        public Guid? BorrowingGuid { get; set; }
        public Guid? CompanyGuid { get; set; }
        public Guid? BankGuid { get; set; }
        public Guid? OrderGuid { get; set; }
        /// <summary>The borrowing whose outstanding this one took over by a transfer.</summary>
        public Guid? TransferBorrowingGuid { get; set; }
        /// <summary>
        /// The category is a TransactionType value, not a separate borrowing enum.
        /// </summary>
        public TransactionType Category { get; set; }
        public ContractType ContractType { get; set; }
        public string LoanNo { get; set; }
        public DateTime BorrowingDate { get; set; }
        public DateTime? DueDate { get; set; }
        public int CurrencyId { get; set; }
        public decimal Amount { get; set; }
        public decimal? InterestRate { get; set; }
        public decimal? ExchangeRate { get; set; }
        [NotMapped] public decimal? RepaidAmount { get; set; }
        [NotMapped] public decimal? TransferredAmount { get; set; }
        [NotMapped] public decimal? OutstandingAmount { get; set; }
    }

    /// <summary>Money received or paid against an order, invoice or borrowing.</summary>
    public class RemittancePayment : Entity
    {
        public Guid? RemittancePaymentGuid { get; set; }
        public Guid? CompanyGuid { get; set; }
        public Guid? OrderGuid { get; set; }
        public Guid? InvoiceGuid { get; set; }
        public Guid? BorrowingGuid { get; set; }
        /// <summary>
        /// The guid and the LinkRemittancePayment object both describe the linked payment; Children
        /// is a list of further payments.
        /// </summary>
        public Guid? LinkRemittancePaymentGuid { get; set; }
        public RemittancePaymentType RemittancePaymentType { get; set; }
        public ContractType ContractType { get; set; }
        public string ReferenceNo { get; set; }
        public DateTime PaymentDate { get; set; }
        public int CurrencyId { get; set; }
        public decimal RemittancePaymentValue { get; set; }
        /// <summary>
        /// ConversionValue and ExchangeRate are optional, so a payment can be stored before any
        /// conversion.
        /// </summary>
        public decimal? ConversionValue { get; set; }
        public decimal? ExchangeRate { get; set; }
        public Order Order { get; set; }
        public RemittancePayment LinkRemittancePayment { get; set; }
        public List<RemittancePayment> Children { get; set; }
        [NotMapped] public decimal? UtilisedValue { get; set; }
        [NotMapped] public decimal? OutstandingValue { get; set; }

        /// <summary>
        /// MemberwiseClone makes a shallow copy: the clone shares the same Order and
        /// LinkRemittancePayment objects, so editing one through the clone changes it for the
        /// original too. Children is set to null on the clone only, so the original keeps its list
        /// and serializing the clone leaves the child tree out.
        /// </summary>
        public RemittancePayment Clone()
        {
            var clone = (RemittancePayment)MemberwiseClone();
            clone.Children = null;
            return clone;
        }
    }

    /// <summary>A company's currency with its outstanding exposure of a trade type and what is hedged against it.</summary>
    public class HedgeCurrency
    {
        /// <summary>
        /// Not an Entity, so it carries no MasterCompanyGuid; it is a computed summary, with
        /// CurrencyCode beside the id for display.
        /// </summary>
        public int CurrencyId { get; set; }
        public string CurrencyCode { get; set; }
        public decimal Exposure { get; set; }
        public decimal Hedged { get; set; }
    }
}
