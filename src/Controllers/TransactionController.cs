/*
 * Exposes the transaction area of the Web API as HTTP endpoints: lookup lists, then orders,
 * shipments, invoices, forwards, borrowings, remittance payments, utilisations, cancellations and
 * EEFC outstandings. Each action takes its arguments from the route, query string or JSON body and
 * passes them to the injected ITransaction service, or to IAdmin for divisions and marketing
 * users. Each action then wraps the service's return value in a 200 OK. The table endpoints also
 * wrap the returned list in a DataTableResponse whose two record counts both equal the list
 * length. The controller keeps no state beyond the two injected services, and only
 * SaveRemittancePayment adds logic of its own, saving one record per child payment.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using LanneDor.MELTANIA.BusinessObjects.Interfaces;
using LanneDor.MELTANIA.DataAccessObjects;
using LanneDor.MELTANIA.ViewModels;
using LanneDor.MELTANIA.Common;
using LanneDor.MELTANIA.BusinessObjects;

namespace LanneDor.MELTANIA.Web.API.Controllers
{
    /// <summary>
    /// Every action inherits this role attribute with SuperAdmin and Admin. The lookup actions from
    /// GetCompanyList to GetVessels carry nothing else, while the later actions add
    /// AuthorizeModule(Module.Transactions) on top of it.
    /// </summary>
    [AuthorizeRole(UserRole.SuperAdmin, UserRole.Admin)]
    [ApiController]
    [Produces("application/json")]
    [Consumes("application/json")]
    public class TransactionController : ControllerBase
    {
        /// <summary>
        /// Business service behind every action except GetDivisionList and GetMarketingUserList.
        /// </summary>
        private readonly ITransaction iTransaction;
        /// <summary>
        /// Used only by GetDivisionList and GetMarketingUserList.
        /// </summary>
        private readonly IAdmin iAdmin;
        /// <summary>
        /// Both services come from dependency injection; the controller holds no other fields, so
        /// each request's behaviour depends only on these services and the request data.
        /// </summary>
        public TransactionController(ITransaction transaction, IAdmin admin)
        {
            iTransaction = transaction;
            iAdmin = admin;
        }

        [Route("api/transaction/getcompanylist")]
        [HttpGet]
        public ActionResult<List<Company>> GetCompanyList()
        {
            var response = iTransaction.GetCompanyList();
            return Ok(response);
        }

        /// <summary>
        /// The company Guid comes from the path; with [ApiController], a segment that does not
        /// parse as a Guid gives an automatic 400 before this method runs.
        /// </summary>
        [Route("api/transaction/getdivisionlist/{companyGuid}")]
        [HttpGet]
        public ActionResult<List<CompanyDivision>> GetDivisionList(Guid companyGuid)
        {
            // Divisions are read through the admin service rather than the transaction service, so
            // changes to IAdmin.GetCompanyDivisions affect this endpoint as well.
            var response = iAdmin.GetCompanyDivisions(companyGuid);
            return Ok(response);
        }

        [Route("api/transaction/getmarketinguserlist/{divisionGuid}")]
        [HttpGet]
        public ActionResult<List<MarketingUser>> GetMarketingUserList(Guid divisionGuid)
        {
            // Marketing users are listed per division, so a client normally calls GetDivisionList
            // first to get a divisionGuid.
            var response = iAdmin.GetMarketingUsers(divisionGuid);
            return Ok(response);
        }

        [Route("api/transaction/getusers")]
        [HttpGet]
        public ActionResult<List<User>> GetUsers()
        {
            var response = iTransaction.GetUsers();
            return Ok(response);
        }

        /// <summary>
        /// clientType is an enum bound from a path segment, which ASP.NET Core accepts as either a
        /// member name or its numeric value.
        /// </summary>
        [Route("api/transaction/getclients/{companyGuid}/{clientType}")]
        [HttpGet]
        public ActionResult<List<Client>> GetClients(Guid companyGuid, ClientType clientType)
        {
            var response = iTransaction.GetClients(companyGuid, clientType);
            return Ok(response);
        }

        [Route("api/transaction/getbrands/{companyGuid}")]
        [HttpGet]
        public ActionResult<List<Brand>> GetBrands(Guid companyGuid)
        {
            var response = iTransaction.GetBrands(companyGuid);
            return Ok(response);
        }

        [Route("api/transaction/getproductsbycompanyid/{companyGuid}")]
        [HttpGet]
        public ActionResult<List<Product>> GetProductsByCompanyId(Guid companyGuid)
        {
            var response = iTransaction.GetProductsByCompanyId(companyGuid);
            return Ok(response);
        }

        [Route("api/transaction/getproducts/{brandGuid}")]
        [HttpGet]
        public ActionResult<List<Product>> GetProductsByBrandId(Guid brandGuid)
        {
            var response = iTransaction.GetProductsByBrandId(brandGuid);
            return Ok(response);
        }

        [Route("api/transaction/getbanks/{companyGuid}")]
        [HttpGet]
        public ActionResult<List<Bank>> GetBanks(Guid companyGuid)
        {
            var response = iTransaction.GetBanks(companyGuid);
            return Ok(response);
        }

        [Route("api/transaction/getvessels/{companyGuid}")]
        [HttpGet]
        public ActionResult<List<Vessel>> GetVessels(Guid companyGuid)
        {
            var response = iTransaction.GetVessels(companyGuid);
            return Ok(response);
        }

        /// <summary>
        /// From here on each action also needs the Transactions module check in addition to the
        /// class-level roles.
        /// </summary>
        [AuthorizeModule(Module.Transactions)]
        [Route("api/transaction/getorders")]
        [HttpPost]
        public ActionResult<DataTableResponse<Order>> GetOrders(TableRequest request)
        {
            DataTableResponse<Order> dataTableResponse = new DataTableResponse<Order>();
            // Any filtering or paging the request asks for happens inside GetOrders; the
            // controller only counts what comes back.
            var result = iTransaction.GetOrders(request);
            dataTableResponse.Data = result;
            // Both counts are set to the number of rows returned, so if GetOrders returns 25 rows
            // the client sees 25 total and 25 filtered. A null list would throw at result.Count.
            dataTableResponse.RecordsFiltered = result.Count;
            dataTableResponse.RecordsTotal = result.Count;
            return Ok(dataTableResponse);
        }

        /// <summary>
        /// All four segments are required parts of the template; a request missing any of them does
        /// not match this route.
        /// </summary>
        [AuthorizeModule(Module.Transactions)]
        [Route("api/transaction/getorderlist/{companyGuid}/{type}/{refType}/{orderGuid}")]
        [HttpGet]
        public async Task<ActionResult<List<Order>>> GetOrderList(Guid companyGuid, ContractType type, DTable refType, Guid orderGuid)
        {
            // The call is awaited, so the request thread is released while the service works.
            List<Order> result = await iTransaction.GetOrderList(companyGuid, type, refType, orderGuid);
            return Ok(result);
        }

        [AuthorizeModule(Module.Transactions)]
        [Route("api/transaction/geteefclist/{companyGuid}/{remittancePaymentGuid}")]
        [HttpGet]
        public ActionResult<List<RemittancePayment>> GetEEFCList(Guid companyGuid, Guid remittancePaymentGuid)
        {
            var response = iTransaction.GetEEFCList(companyGuid, remittancePaymentGuid);
            return Ok(response);
        }

        [AuthorizeModule(Module.Transactions)]
        [Route("api/transaction/getorderbyid/{orderGuid}")]
        [HttpGet]
        public ActionResult<Order> GetOrderById(Guid orderGuid)
        {
            var order = iTransaction.GetOrderById(orderGuid);
            return Ok(order);
        }

        [AuthorizeModule(Module.Transactions)]
        [Route("api/transaction/getordercalc/{orderGuid}")]
        [HttpGet]
        public async Task<ActionResult<Order>> GetOrderCalc(Guid orderGuid)
        {
            Order result = await iTransaction.GetOrderCalc(orderGuid);
            return Ok(result);
        }

        [AuthorizeModule(Module.Transactions)]
        [Route("api/transaction/saveorder")]
        [HttpPost]
        public async Task<ActionResult<Order>> SaveOrder(Order model)
        {
            Order result = await iTransaction.SaveOrder(model);
            return Ok(result);
        }

        [AuthorizeModule(Module.Transactions)]
        [Route("api/transaction/deleteorder/{orderGuid}")]
        [HttpDelete]
        public ActionResult<bool> DeleteOrder(Guid orderGuid)
        {
            // A false result still goes out as 200 OK with false in the body; the client must
            // check the value, not the status code.
            var result = iTransaction.DeleteOrder(orderGuid);
            return Ok(result);
        }

        [AuthorizeModule(Module.Transactions)]
        [Route("api/transaction/getshipmentlist/{orderGuid}")]
        [HttpGet]
        public async Task<ActionResult<List<Shipment>>> GetShipmentList(Guid orderGuid)
        {
            // Shipments are listed per order Guid only.
            List<Shipment> result = await iTransaction.GetShipmentList(orderGuid);
            return Ok(result);
        }

        [AuthorizeModule(Module.Transactions)]
        [Route("api/transaction/deleteshipment/{shipmentGuid}")]
        [HttpDelete]
        public async Task<ActionResult<bool>> DeleteShipment(Guid shipmentGuid)
        {
            // Same pattern as DeleteOrder, but awaited: the bool from the service is returned
            // inside a 200 response.
            var result = await iTransaction.DeleteShipment(shipmentGuid);
            return Ok(result);
        }

        [AuthorizeModule(Module.Transactions)]
        [Route("api/transaction/getinvoices")]
        [HttpPost]
        public async Task<ActionResult<DataTableResponse<Invoice>>> GetInvoices(TableRequest request)
        {
            DataTableResponse<Invoice> response = new DataTableResponse<Invoice>();
            var result = await iTransaction.GetInvoices(request);
            response.Data = result;
            response.RecordsFiltered = result.Count;
            response.RecordsTotal = result.Count;
            return Ok(response);
        }

        [AuthorizeModule(Module.Transactions)]
        [Route("api/transaction/getinvoicelist/{companyGuid}/{contractType}/{invoiceGuid}")]
        [HttpGet]
        public async Task<ActionResult<List<Invoice>>> GetInvoiceList(Guid companyGuid, ContractType contractType, Guid invoiceGuid)
        {
            // contractType binds from its path segment by enum name or number, as in GetClients.
            var result = await iTransaction.GetInvoiceList(companyGuid, contractType, invoiceGuid);
            return Ok(result);
        }

        [AuthorizeModule(Module.Transactions)]
        [Route("api/transaction/getinvoicebyid/{invoiceGuid}")]
        [HttpGet]
        public async Task<ActionResult<Invoice>> GetInvoiceById(Guid invoiceGuid)
        {
            var result = await iTransaction.GetInvoiceById(invoiceGuid);
            return Ok(result);
        }

        [AuthorizeModule(Module.Transactions)]
        [Route("api/transaction/getinvoicecalc/{invoiceGuid}")]
        [HttpGet]
        public async Task<ActionResult<Invoice>> GetInvoiceCalc(Guid invoiceGuid)
        {
            var result = await iTransaction.GetInvoiceCalc(invoiceGuid);
            return Ok(result);
        }

        [AuthorizeModule(Module.Transactions)]
        [Route("api/transaction/saveinvoice")]
        [HttpPost]
        public async Task<ActionResult<Invoice>> SaveInvoice(Invoice model)
        {
            // Returns the Invoice the service produced from the posted model.
            var result = await iTransaction.SaveInvoice(model);
            return Ok(result);
        }

        [AuthorizeModule(Module.Transactions)]
        [Route("api/transaction/deleteinvoice/{invoiceGuid}")]
        [HttpDelete]
        public async Task<ActionResult<bool>> DeleteInvoice(Guid invoiceGuid)
        {
            var result = await iTransaction.DeleteInvoice(invoiceGuid);
            return Ok(result);
        }


        /// <summary>
        /// forwardType is declared nullable, but {forwardType} is a required segment of this
        /// template, so the route only matches when a value is present. The TableRequest still
        /// comes from the body.
        /// </summary>
        [AuthorizeModule(Module.Transactions)]
        [Route("api/transaction/getforwards/{forwardType}")]
        [HttpPost]
        public ActionResult<DataTableResponse<Forward>> GetForwards(ForwardType? forwardType, TableRequest request)
        {
            DataTableResponse<Forward> dataTableResponse = new DataTableResponse<Forward>();
            var result = iTransaction.GetForwards(forwardType, request);
            dataTableResponse.Data = result;
            dataTableResponse.RecordsFiltered = result.Count;
            dataTableResponse.RecordsTotal = result.Count;
            return Ok(dataTableResponse);
        }

        /// <summary>
        /// Five required path segments; refType is a DTable enum, bound the same way as the other
        /// enum segments.
        /// </summary>
        [AuthorizeModule(Module.Transactions)]
        [Route("api/transaction/getforwardlist/{companyGuid}/{contractType}/{refGuid}/{refType}/{forwardGuid}")]
        [HttpGet]
        public async Task<ActionResult<List<Forward>>> GetForwardList(Guid companyGuid, ContractType contractType, Guid refGuid, DTable refType, Guid forwardGuid)
        {
            var response = await iTransaction.GetForwardList(companyGuid, contractType, refGuid, refType, forwardGuid);
            return Ok(response);
        }

        /// <summary>
        /// Although the parameters are nullable and the last two have C# defaults, all four appear
        /// as required segments in the template, so every one must be in the URL for the route to
        /// match.
        /// </summary>
        [AuthorizeModule(Module.Transactions)]
        [Route("api/transaction/getforwarditemlist/{companyGuid}/{orderGuid}/{contractType}/{forwardItemGuid}")]
        [HttpGet]
        public async Task<ActionResult<List<ForwardItem>>> GetForwardItemList(Guid? companyGuid, Guid? orderGuid, ContractType? contractType = null, Guid? forwardItemGuid = null)
        {
            var response = await iTransaction.GetForwardItemList(companyGuid, orderGuid, contractType, forwardItemGuid);
            return Ok(response);
        }

        [AuthorizeModule(Module.Transactions)]
        [Route("api/transaction/getforwardoutstandinglist/{companyGuid}/{contractType}/{currencyId}")]
        [HttpGet]
        public async Task<ActionResult<List<Forward>>> GetForwardOutstandingList(Guid companyGuid, ContractType contractType, int currencyId)
        {
            // currencyId is the only integer key among these lookups; a non-numeric segment fails
            // binding with a 400.
            var response = await iTransaction.GetForwardOutstandingList(companyGuid, contractType, currencyId);
            return Ok(response);
        }

        [AuthorizeModule(Module.Transactions)]
        [Route("api/transaction/getforwardbyid/{forwardGuid}")]
        [HttpGet]
        public ActionResult<Forward> GetForwardById(Guid forwardGuid)
        {
            // The service call is synchronous here, unlike GetForwardCalc below.
            var forward = iTransaction.GetForwardById(forwardGuid);
            return Ok(forward);
        }

        [AuthorizeModule(Module.Transactions)]
        [Route("api/transaction/getforwardcalc/{forwardGuid}")]
        [HttpGet]
        public async Task<ActionResult<Forward>> GetForwardCalc(Guid forwardGuid)
        {
            Forward result = await iTransaction.GetForwardCalc(forwardGuid);
            return Ok(result);
        }

        [AuthorizeModule(Module.Transactions)]
        [Route("api/transaction/saveforward")]
        [HttpPost]
        public async Task<ActionResult<Forward>> SaveForward(Forward model)
        {
            Forward result = await iTransaction.SaveForward(model);
            return Ok(result);
        }

        [AuthorizeModule(Module.Transactions)]
        [Route("api/transaction/deleteforward/{forwardGuid}")]
        [HttpDelete]
        public ActionResult<bool> DeleteForward(Guid forwardGuid)
        {
            // Synchronous delete whose bool result is returned in a 200 response whatever its
            // value.
            var result = iTransaction.DeleteForward(forwardGuid);
            return Ok(result);
        }

        [AuthorizeModule(Module.Transactions)]
        [Route("api/transaction/deleteforwarditem/{forwardItemGuid}")]
        [HttpDelete]
        public async Task<ActionResult<bool>> DeleteForwardItem(Guid forwardItemGuid)
        {
            // Deletes a single forward item by its own Guid, not the parent forward.
            var result = await iTransaction.DeleteForwardItem(forwardItemGuid);
            return Ok(result);
        }

        [AuthorizeModule(Module.Transactions)]
        [Route("api/transaction/getforwarditems/{forwardGuid}")]
        [HttpGet]
        public async Task<ActionResult<List<ForwardItem>>> GetForwardItems(Guid forwardGuid)
        {
            // Lists the items of one forward; GetForwardItemList above filters by company, order
            // and contract type instead.
            var result = await iTransaction.GetForwardItems(forwardGuid);
            return Ok(result);
        }

        [AuthorizeModule(Module.Transactions)]
        [Route("api/transaction/getborrowings")]
        [HttpPost]
        public ActionResult<DataTableResponse<Borrowing>> GetBorrowings(TableRequest request)
        {
            DataTableResponse<Borrowing> dataTableResponse = new DataTableResponse<Borrowing>();
            var result = iTransaction.GetBorrowings(request);
            dataTableResponse.Data = result;
            dataTableResponse.RecordsFiltered = result.Count;
            dataTableResponse.RecordsTotal = result.Count;
            return Ok(dataTableResponse);
        }

        [AuthorizeModule(Module.Transactions)]
        [Route("api/transaction/getborrowinglist/{companyGuid}/{contractType}/{orderGuid}/{category}/{borrowingGuid}")]
        [HttpGet]
        public async Task<ActionResult<List<Borrowing>>> GetBorrowingList(Guid companyGuid, ContractType contractType, Guid orderGuid, TransactionType category, Guid borrowingGuid)
        {
            // Calls the GetBorrowingList overload without a date; GetBorrowingListByDate below
            // calls the same method with one more argument.
            var result = await iTransaction.GetBorrowingList(companyGuid, contractType, orderGuid, category, borrowingGuid);
            return Ok(result);
        }

        [AuthorizeModule(Module.Transactions)]
        [Route("api/transaction/getborrowinglistbydate/{companyGuid}/{contractType}/{orderGuid}/{category}/{borrowingGuid}/{date}")]
        [HttpGet]
        public async Task<ActionResult<List<Borrowing>>> GetBorrowingListByDate(Guid companyGuid, ContractType contractType, Guid orderGuid, TransactionType category, Guid borrowingGuid, DateTime date)
        {
            // The date comes from the last path segment and is passed as an extra argument to the
            // same service method, so both endpoints share one implementation.
            var result = await iTransaction.GetBorrowingList(companyGuid, contractType, orderGuid, category, borrowingGuid, date);
            return Ok(result);
        }

        [AuthorizeModule(Module.Transactions)]
        [Route("api/transaction/getborrowinglistforoutstanding/{companyGuid}/{category}/{transferCategory}/{borrowingGuid}")]
        [HttpGet]
        public ActionResult<List<Borrowing>> GetBorrowingListForOutstanding(Guid companyGuid, TransactionType category, TransactionType transferCategory, Guid borrowingGuid)
        {
            var response = iTransaction.GetBorrowingListForOutstanding(companyGuid, category, transferCategory, borrowingGuid);
            return Ok(response);
        }

        [AuthorizeModule(Module.Transactions)]
        [Route("api/transaction/getborrowingbyid/{borrowingGuid}")]
        [HttpGet]
        public ActionResult<Borrowing> GetBorrowingById(Guid borrowingGuid)
        {
            var borrowing = iTransaction.GetBorrowingById(borrowingGuid);
            return Ok(borrowing);
        }

        [AuthorizeModule(Module.Transactions)]
        [Route("api/transaction/getborrowingcalc/{borrowingGuid}")]
        [HttpGet]
        public async Task<ActionResult<Borrowing>> GetBorrowingCalc(Guid borrowingGuid)
        {
            Borrowing result = await iTransaction.GetBorrowingCalc(borrowingGuid);
            return Ok(result);
        }

        [AuthorizeModule(Module.Transactions)]
        [Route("api/transaction/getborrowingtransferoutstanding/{borrowingGuid}")]
        [HttpGet]
        public async Task<ActionResult<Borrowing>> GetBorrowingTransferOutstanding(Guid borrowingGuid)
        {
            // Awaited like GetBorrowingCalc; the service returns a single Borrowing for the given
            // Guid.
            Borrowing result = await iTransaction.GetBorrowingTransferOutstanding(borrowingGuid);
            return Ok(result);
        }


        [AuthorizeModule(Module.Transactions)]
        [Route("api/transaction/saveborrowing")]
        [HttpPost]
        public ActionResult<Borrowing> SaveBorrowing(Borrowing model)
        {
            Borrowing result = iTransaction.SaveBorrowing(model);
            return Ok(result);
        }

        [AuthorizeModule(Module.Transactions)]
        [Route("api/transaction/deleteborrowing/{borrowingGuid}")]
        [HttpDelete]
        public ActionResult<bool> DeleteBorrowing(Guid borrowingGuid)
        {
            var result = iTransaction.DeleteBorrowing(borrowingGuid);
            return Ok(result);
        }

        [AuthorizeModule(Module.Transactions)]
        [Route("api/transaction/getremittancepayments/{refGuid}/{refType}")]
        [HttpGet]
        public ActionResult<DataTableResponse<RemittancePayment>> GetRemittancePayments(Guid refGuid, DTable refType, [FromQuery] DataTableRequest request)
        {
            DataTableResponse<RemittancePayment> dataTableResponse = new DataTableResponse<RemittancePayment>();
            // The third argument is the literal 0, and no paging or search field from the request
            // is passed on.
            var result = iTransaction.GetRemittancePayments(refGuid, refType, 0);
            dataTableResponse.Data = result;
            dataTableResponse.RecordsFiltered = result.Count;
            dataTableResponse.RecordsTotal = result.Count;
            // Draw is echoed back so a DataTables client can pair this reply with the request that
            // caused it.
            dataTableResponse.Draw = request.Draw;
            return Ok(dataTableResponse);
        }


        [AuthorizeModule(Module.Transactions)]
        [Route("api/transaction/getadvanceremittancepayments/{orderGuid}/{linkRemittancePaymentGuid}")]
        [HttpGet]
        public async Task<ActionResult<List<RemittancePayment>>> GetAdvanceRemittancePayments(Guid orderGuid, Guid linkRemittancePaymentGuid)
        {
            // Awaited lookup keyed by the order and the linked remittance payment Guid.
            var response = await iTransaction.GetAdvanceRemittancePayments(orderGuid, linkRemittancePaymentGuid);
            return Ok(response);
        }

        [AuthorizeModule(Module.Transactions)]
        [Route("api/transaction/geteefcremittancepayments")]
        [HttpPost]
        public async Task<ActionResult<DataTableResponse<RemittancePayment>>> GetEEFCRemittancePayments(TableRequest request)
        {
            // Same table pattern as GetInvoices: body-bound request, awaited call, and both counts
            // equal the number of rows.
            DataTableResponse<RemittancePayment> response = new DataTableResponse<RemittancePayment>();
            var result = await iTransaction.GetEEFCRemittancePayments(request);
            response.Data = result;
            response.RecordsFiltered = result.Count;
            response.RecordsTotal = result.Count;
            return Ok(response);
        }

        [AuthorizeModule(Module.Transactions)]
        [Route("api/transaction/getremittancepaymentbyid/{remittancePaymentGuid}")]
        [HttpGet]
        public ActionResult<RemittancePayment> GetRemittancePaymentById(Guid remittancePaymentGuid)
        {
            var remittancePayment = iTransaction.GetRemittancePaymentById(remittancePaymentGuid);
            return Ok(remittancePayment);
        }

        [AuthorizeModule(Module.Transactions)]
        [Route("api/transaction/saveremittancepayment")]
        [HttpPost]
        public ActionResult<RemittancePayment> SaveRemittancePayment(RemittancePayment model)
        {
            // When the posted payment has children, the parent itself is never saved. Instead one
            // record is saved per child, so a parent with two children of conversion value 100 and
            // 250 results in two saves with RemittancePaymentValue 100 and 250.
            if(model.Children != null && model.Children.Count > 0)
            {
                foreach(RemittancePayment remittancePayment in model.Children)
                {
                    // Each child starts from its own Clone of the parent, and then only the three
                    // fields below are replaced from the child.
                    var data = model.Clone();
                    data.Order = remittancePayment.Order;
                    // The child's ConversionValue, not its own payment value, becomes the saved
                    // amount.
                    data.RemittancePaymentValue = remittancePayment.ConversionValue.Value;
                    // Each saved record points back to the child it came from through
                    // LinkRemittancePayment.
                    data.LinkRemittancePayment = remittancePayment;
                    // The value returned by each save is discarded.
                    iTransaction.SaveRemittancePayment(data);
                }
                // Returns the model exactly as posted, so the client does not get the saved
                // records back from this branch.
                return Ok(model);
            } else
            {
                // A null or empty Children list takes this path: one save of the model, whose
                // result is returned.
                var result = iTransaction.SaveRemittancePayment(model);
                return Ok(result);
            }
            
        }

        [AuthorizeModule(Module.Transactions)]
        [Route("api/transaction/deleteremittancepayment/{remittancePaymentGuid}")]
        [HttpDelete]
        public ActionResult<bool> DeleteRemittancePayment(Guid remittancePaymentGuid)
        {
            var result = iTransaction.DeleteRemittancePayment(remittancePaymentGuid);
            return Ok(result);
        }

        [AuthorizeModule(Module.Transactions)]
        [ApiExplorerSettings(IgnoreApi = true)]
        [Route("api/transaction/getutilisations/{forwardGuid}")]
        [HttpGet]
        public ActionResult<DataTableResponse<Utilisation>> GetUtilisations(Guid forwardGuid, [FromQuery] DataTableRequest request)
        {
            DataTableResponse<Utilisation> dataTableResponse = new DataTableResponse<Utilisation>();
            // Only forwardGuid selects the rows; the query-string request supplies just Draw.
            var result = iTransaction.GetUtilisations(forwardGuid);
            dataTableResponse.Data = result;
            dataTableResponse.RecordsFiltered = result.Count;
            dataTableResponse.RecordsTotal = result.Count;
            dataTableResponse.Draw = request.Draw;
            return Ok(dataTableResponse);
        }

        [AuthorizeModule(Module.Transactions)]
        [ApiExplorerSettings(IgnoreApi = true)]
        [Route("api/transaction/getutilisationbyid/{utilisationGuid}")]
        [HttpGet]
        public ActionResult<Utilisation> GetUtilisationById(Guid utilisationGuid)
        {
            var utilisation = iTransaction.GetUtilisationById(utilisationGuid);
            return Ok(utilisation);
        }

        [AuthorizeModule(Module.Transactions)]
        [ApiExplorerSettings(IgnoreApi = true)]
        [Route("api/transaction/saveutilisation")]
        [HttpPost]
        public ActionResult<Utilisation> SaveUtilisation(Utilisation model)
        {
            // Hidden from the API explorer like the other utilisation actions; the service result
            // is returned as is.
            var result = iTransaction.SaveUtilisation(model);
            return Ok(result);
        }

        [AuthorizeModule(Module.Transactions)]
        [ApiExplorerSettings(IgnoreApi = true)]
        [Route("api/transaction/deleteutilisation/{utilisationGuid}")]
        [HttpDelete]
        public ActionResult<bool> DeleteUtilisation(Guid utilisationGuid)
        {
            var result = iTransaction.DeleteUtilisation(utilisationGuid);
            return Ok(result);
        }

        [AuthorizeModule(Module.Transactions)]
        [Route("api/transaction/getcancellations/{forwardGuid}")]
        [HttpGet]
        public async Task<ActionResult<DataTableResponse<Cancellation>>> GetCancellations(Guid forwardGuid, [FromQuery] DataTableRequest request)
        {
            DataTableResponse<Cancellation> response = new DataTableResponse<Cancellation>();
            // Cancellations are fetched per forward and wrapped with the echoed Draw, as in
            // GetUtilisations.
            var result = await iTransaction.GetCancellations(forwardGuid);
            response.Data = result;
            response.RecordsFiltered = result.Count;
            response.RecordsTotal = result.Count;
            response.Draw = request.Draw;
            return Ok(response);
        }

        [AuthorizeModule(Module.Transactions)]
        [Route("api/transaction/getcancellationbyid/{cancellationGuid}")]
        [HttpGet]
        public ActionResult<Cancellation> GetCancellationById(Guid cancellationGuid)
        {
            var cancellation = iTransaction.GetCancellationById(cancellationGuid);
            return Ok(cancellation);
        }

        [AuthorizeModule(Module.Transactions)]
        [Route("api/transaction/savecancellation")]
        [HttpPost]
        public ActionResult<Cancellation> SaveCancellation(Cancellation model)
        {
            // The cancellation comes from the JSON body and is saved synchronously.
            var result = iTransaction.SaveCancellation(model);
            return Ok(result);
        }

        [AuthorizeModule(Module.Transactions)]
        [Route("api/transaction/deletecancellation/{cancellationGuid}")]
        [HttpDelete]
        public ActionResult<Cancellation> DeleteCancellation(Guid cancellationGuid)
        {
            var result = iTransaction.DeleteCancellation(cancellationGuid);
            return Ok(result);
        }

        [AuthorizeModule(Module.Transactions)]
        [Route("api/transaction/geteefcoutstandings")]
        [HttpPost]
        public async Task<ActionResult<DataTableResponse<RemittancePayment>>> GetEEFCOutstandings(TableRequest request)
        {
            DataTableResponse<RemittancePayment> response = new DataTableResponse<RemittancePayment>();
            // Same table wrapping as GetEEFCRemittancePayments: both record counts equal the
            // number of rows the service returns.
            var result = await iTransaction.GetEEFCOutstandings(request);
            response.Data = result;
            response.RecordsFiltered = result.Count;
            response.RecordsTotal = result.Count;
            return Ok(response);
        }
    }
}
