/*
 * Declares the spreadsheet imports: each method takes the rows already read into a DataTable and
 * processes one kind of record. Most kinds come in pairs, one method for new rows and an Update
 * variant for changes to existing ones. Forward, option and item imports take a ForwardType, and
 * remittance payments a RemittancePaymentType, so one method serves several kinds of record.
 */
using System.Data;
using System.Threading.Tasks;
using LanneDor.MELTANIA.Common;

namespace LanneDor.MELTANIA.BusinessObjects.Interfaces
{
    public interface IDataImport
    {
        Task ProcessOrderExcelData(DataTable dataTable);
        Task ProcessOrderUpdateExcelData(DataTable dataTable);
        Task ProcessShipmentExcelData(DataTable dataTable);
        Task ProcessShipmentUpdateExcelData(DataTable dataTable);
        Task ProcessInvoiceExcelData(DataTable dataTable);
        Task ProcessInvoiceUpdateExcelData(DataTable dataTable);
        /// <summary>
        /// The same DataTable shape is routed by forwardType, so the caller picks which kind of
        /// forward the rows describe.
        /// </summary>
        Task ProcessForwardOptionExcelData(DataTable dataTable, ForwardType forwardType);
        Task ProcessForwardOptionUpdateExcelData(DataTable dataTable, ForwardType forwardType);
        Task ProcessForwardItemExcelData(DataTable dataTable, ForwardType forwardType);
        Task ProcessForwardItemUpdateExcelData(DataTable dataTable, ForwardType forwardType);
        Task ProcessBorrowingExcelData(DataTable dataTable);
        Task ProcessBorrowingUpdateExcelData(DataTable dataTable);
        Task ProcessRemittancePaymentExcelData(DataTable dataTable, RemittancePaymentType remittancePaymentType);
        Task ProcessCompanyExcelData(DataTable dataTable);
        Task ProcessCompanyAddressExcelData(DataTable dataTable);
        Task ProcessCompanyDivisionExcelData(DataTable dataTable);
        Task ProcessCompanyExposureExcelData(DataTable dataTable);
        Task ProcessCompanyTurnoverExcelData(DataTable dataTable);
        Task ProcessMarketingUserExcelData(DataTable dataTable);
        Task ProcessClientExcelData(DataTable dataTable);
        Task ProcessBrandExcelData(DataTable dataTable);
        Task ProcessProductExcelData(DataTable dataTable);
        Task ProcessBankExcelData(DataTable dataTable);
        Task ProcessVesselExcelData(DataTable dataTable);
    }
}
