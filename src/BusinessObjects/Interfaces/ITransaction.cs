/*
 * Declares the transaction operations: lookups of a company's clients, brands, products, banks and
 * vessels, then list, get, calc, save and delete members for orders, shipments, invoices, forwards
 * and their items, borrowings, remittance payments, utilisations and cancellations. Paged lists
 * take a DataAccessObjects.TableRequest, while the ...List members filter by company, contract
 * type and reference guids. Every save hands back the model type and every delete reports a bool,
 * some of them wrapped in a task.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using LanneDor.MELTANIA.Common;
using LanneDor.MELTANIA.ViewModels;

namespace LanneDor.MELTANIA.BusinessObjects.Interfaces
{
    public interface ITransaction
    {
        List<Company> GetCompanyList();
        List<User> GetUsers();
        /// <summary>
        /// Clients are narrowed by a ClientType as well as the company.
        /// </summary>
        List<Client> GetClients(Guid companyGuid, ClientType clientType);
        List<Brand> GetBrands(Guid companyGuid);
        List<Product> GetProductsByCompanyId(Guid companyGuid);
        List<Product> GetProductsByBrandId(Guid brandGuid);
        List<Bank> GetBanks(Guid companyGuid);
        List<Vessel> GetVessels(Guid companyGuid);

        /// <summary>
        /// Takes a TableRequest; GetOrderList instead filters by company, contract type, reference
        /// table and an order guid.
        /// </summary>
        List<Order> GetOrders(DataAccessObjects.TableRequest request);
        Task<List<Order>> GetOrderList(Guid companyGuid, ContractType type, DTable refType, Guid orderGuid);
        List<RemittancePayment> GetEEFCList(Guid companyGuid, Guid remittancePaymentGuid);
        Order GetOrderById(Guid orderGuid);
        /// <summary>
        /// Returns an Order like GetOrderById, but as a task.
        /// </summary>
        Task<Order> GetOrderCalc(Guid orderGuid);
        Task<Order> SaveOrder(Order model);
        bool DeleteOrder(Guid orderGuid);
        Task<List<Shipment>> GetShipmentList(Guid orderGuid);
        Task<bool> DeleteShipment(Guid shipmentGuid);

        Task<List<Invoice>> GetInvoices(DataAccessObjects.TableRequest request);
        Task<List<Invoice>> GetInvoiceList(Guid companyGuid, ContractType contractType, Guid invoiceGuid);
        Task<Invoice> GetInvoiceById(Guid invoiceGuid);
        Task<Invoice> GetInvoiceCalc(Guid invoiceGuid);
        Task<Invoice> SaveInvoice(Invoice model);
        Task<bool> DeleteInvoice(Guid invoiceGuid);

        /// <summary>
        /// forwardType may be null.
        /// </summary>
        List<Forward> GetForwards(ForwardType? forwardType, DataAccessObjects.TableRequest request);
        Task<List<Forward>> GetForwardList(Guid companyGuid, ContractType contractType, Guid refGuid, DTable refType, Guid forwardGuid);
        /// <summary>
        /// Every filter here is nullable, company included.
        /// </summary>
        Task<List<ForwardItem>> GetForwardItemList(Guid? companyGuid, Guid? orderGuid, ContractType? contractType, Guid? forwardItemGuid);
        /// <summary>
        /// Narrowed by a numeric currency id rather than a guid.
        /// </summary>
        Task<List<Forward>> GetForwardOutstandingList(Guid companyGuid, ContractType contractType, int currencyId);
        Forward GetForwardById(Guid forwardGuid);
        Task<Forward> GetForwardCalc(Guid forwardGuid);
        Task<Forward> SaveForward(Forward model);
        bool DeleteForward(Guid forwardGuid);
        Task<bool> DeleteForwardItem(Guid forwardItemGuid);
        Task<List<ForwardItem>> GetForwardItems(Guid forwardGuid);

        List<Borrowing> GetBorrowings(DataAccessObjects.TableRequest request);
        /// <summary>
        /// date is optional and defaults to null.
        /// </summary>
        Task<List<Borrowing>> GetBorrowingList(Guid companyGuid, ContractType contractType, Guid orderGuid, TransactionType category, Guid borrowingGuid, DateTime? date = null);
        /// <summary>
        /// Takes two TransactionType values, the category and the transfer category.
        /// </summary>
        List<Borrowing> GetBorrowingListForOutstanding(Guid companyGuid, TransactionType category, TransactionType transferCategory, Guid borrowingGuid);
        Borrowing GetBorrowingById(Guid borrowingGuid);
        Task<Borrowing> GetBorrowingCalc(Guid borrowingGuid);
        Task<Borrowing> GetBorrowingTransferOutstanding(Guid borrowingGuid);
        Borrowing SaveBorrowing(Borrowing model);
        bool DeleteBorrowing(Guid borrowingGuid);

        /// <summary>
        /// remittancePaymentType is passed as an int.
        /// </summary>
        List<RemittancePayment> GetRemittancePayments(Guid refGuid, DTable refType, int remittancePaymentType);
        Task<List<RemittancePayment>> GetAdvanceRemittancePayments(Guid orderGuid, Guid linkRemittancePaymentGuid);
        /// <summary>
        /// Like GetEEFCOutstandings, it is driven by a TableRequest.
        /// </summary>
        Task<List<RemittancePayment>> GetEEFCRemittancePayments(DataAccessObjects.TableRequest request);
        RemittancePayment GetRemittancePaymentById(Guid remittancePaymentGuid);
        RemittancePayment SaveRemittancePayment(RemittancePayment model);
        bool DeleteRemittancePayment(Guid remittancePaymentGuid);

        /// <summary>
        /// Utilisations are listed under the forward they draw on.
        /// </summary>
        List<Utilisation> GetUtilisations(Guid forwardGuid);
        Utilisation GetUtilisationById(Guid utilisationGuid);
        Utilisation SaveUtilisation(Utilisation model);
        bool DeleteUtilisation(Guid utilisationGuid);

        Task<List<Cancellation>> GetCancellations(Guid forwardGuid);
        Cancellation GetCancellationById(Guid cancellationGuid);
        Cancellation SaveCancellation(Cancellation model);
        bool DeleteCancellation(Guid cancellationGuid);

        Task<List<RemittancePayment>> GetEEFCOutstandings(DataAccessObjects.TableRequest request);
    }
}
