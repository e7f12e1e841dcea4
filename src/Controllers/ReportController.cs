/*
 * Exposes report and dashboard chart queries as JSON POST endpoints under api/report, each taking
 * a ReportRequest from the request body and handing it to the injected IReport service. Most
 * actions pass the service result straight to Ok, so the framework's output formatter serializes
 * it. The forward, order, advance, borrowing and EEFC endpoints first branch on request.ReportType
 * to choose which service method to call. The two order-hedge endpoints serialize with Newtonsoft
 * themselves and return the resulting string. The only state is the service reference set once by
 * the constructor, and no call order between actions is needed.
 */
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Threading.Tasks;
using LanneDor.MELTANIA.BusinessObjects.Interfaces;
using LanneDor.MELTANIA.Common;
using LanneDor.MELTANIA.ViewModels;
using LanneDor.MELTANIA.ViewModels.Report;

namespace LanneDor.MELTANIA.Web.API.Controllers
{
    /// <summary>
    /// These attributes sit on the class, so every action below carries the same role and module
    /// requirements; ApiController makes the complex ReportRequest parameters bind from the body
    /// and sends 400 on model-state errors before an action runs, and Consumes limits accepted
    /// request bodies to application/json.
    /// </summary>
    [AuthorizeRole(UserRole.CorporateAdmin, UserRole.SuperUser)]
    [AuthorizeModule(Module.Reports, Module.Dashboard)]
    [ApiController]
    [Produces("application/json")]
    [Consumes("application/json")]
    public class ReportController : ControllerBase
    {
        /// <summary>
        /// Holds the report service for all actions; it is assigned only in the constructor and
        /// never replaced.
        /// </summary>
        private readonly IReport iReport;

        /// <summary>
        /// The dependency injection container supplies the IReport implementation when it builds
        /// the controller for a request.
        /// </summary>
        public ReportController(IReport report)
        {
            iReport = report;
        }

        [Route("api/report/getorderhedgereportsummary")]
        [HttpPost]
        public async Task<ActionResult> GetOrderHedgeReportSummary(ReportRequest request)
        {            
            // The summary is awaited before serializing, so the JSON text reflects the completed
            // result rather than a pending task.
            var data = await iReport.GetOrderHedgeReportSummary(request);
            // The argument to Ok is a string built by JsonConvert, not the report object, so
            // Newtonsoft's defaults and any Newtonsoft attributes on the report types set the
            // field names and layout the client sees.
            return Ok(JsonConvert.SerializeObject(data));
        }

        [Route("api/report/getorderhedgereport")]
        [HttpPost]
        public ActionResult GetOrderHedgeReport(ReportRequest request)
        {
            // This service call is synchronous, unlike the summary endpoint above, so it runs to
            // completion on the request thread before the result is serialized.
            var data = iReport.GetOrderHedgeReport(request);
            // As in the summary endpoint, the response body comes from Newtonsoft's output rather
            // than the framework formatter.
            return Ok(JsonConvert.SerializeObject(data));
        }

        [Route("api/report/getmisreport")]
        [HttpPost]
        public async Task<ActionResult<List<MISReport>>> GetMISReport(ReportRequest request)
        {
            // The service result goes to Ok unchanged, so the configured output formatter decides
            // its JSON shape.
            var data = await iReport.GetMISReport(request);
            return Ok(data);
        }

        [Route("api/report/getmisreportmultiple")]
        [HttpPost]
        public async Task<ActionResult<List<MISReportMultiple>>> GetMISReportMultiple(ReportRequest request)
        {
            // Same pass-through as the single MIS report, with the list type annotated as
            // MISReportMultiple.
            var data = await iReport.GetMISReportMultiple(request);
            return Ok(data);
        }

        [Route("api/report/getforwardreport")]
        [HttpPost]
        public async Task<ActionResult> GetForwardReport(ReportRequest request)
        {
            // Declared dynamic because each branch assigns whatever its service method returns,
            // and those return types differ.
            dynamic data = null;

            // Two ReportType members lead to the same outstandings query, so a request carrying
            // either spelling gets identical data.
            if (request.ReportType == ReportType.CM_FORWARD_OUTSTANDING || request.ReportType == ReportType.CMFORWARD_OUTSTANDING)
            {
                data = await iReport.GetForwardOutstandings(request);
            }
            else if (request.ReportType == ReportType.CM_FORWARD_CANCELLATIONS)
            {
                data = await iReport.GetForwardCancellations(request);
            }
            else if (request.ReportType == ReportType.CM_FORWARD_UTILISED)
            {
                data = await iReport.GetForwardsUtilised(request);
            }
            // If ReportType matched none of the branches, data is still null here; with the
            // default ASP.NET Core output formatters, Ok(null) is sent as 204 No Content rather
            // than a JSON body.
            return Ok(data);
        }

        [Route("api/report/getorderreport")]
        [HttpPost]
        public async Task<ActionResult> GetOrderReport(ReportRequest request)
        {
            // Starts as null so that an unhandled report type falls through to Ok(null) at the
            // end.
            dynamic data = null;

            // The branches are checked in order and at most one runs, since each compares the same
            // ReportType against a different member; for example INVOICE_UTILISED skips the first
            // four tests and calls GetInvoiceUtilised.
            if (request.ReportType == ReportType.ORDER_OUTSTANDING)
            {
                data = await iReport.GetOrderOutstandings(request);
            }
            else if (request.ReportType == ReportType.ORDER_UTILISED)
            {
                data = await iReport.GetOrdersUtilised(request);
            }
            else if (request.ReportType == ReportType.ORDER_SHIPPED)
            {
                data = await iReport.GetOrderShipped(request);
            }
            else if (request.ReportType == ReportType.INVOICE_OUTSTANDING)
            {
                data = await iReport.GetInvoiceOutstandings(request);
            }
            else if (request.ReportType == ReportType.INVOICE_UTILISED)
            {
                data = await iReport.GetInvoiceUtilised(request);
            }
            // Returns whichever result the matching branch produced, or null when none matched.
            return Ok(data);
        }

        [Route("api/report/getadvancereport")]
        [HttpPost]
        public async Task<ActionResult> GetAdvanceReport(ReportRequest request)
        {
            // Only the two advance report types are handled here; any other value leaves this
            // null.
            dynamic data = null;

            if (request.ReportType == ReportType.ADVANCE_OUTSTANDING)
            {
                data = await iReport.GetAdvanceOutstandingsReport(request);
            }
            else if (request.ReportType == ReportType.ADVANCE_UTILISED)
            {
                data = await iReport.GetAdvanceUtilised(request);
            }
            return Ok(data);
        }

        [Route("api/report/getborrowingreport")]
        [HttpPost]
        public async Task<ActionResult> GetBorrowingReport(ReportRequest request)
        {
            // Borrowing outstanding and utilised are the only recognised types; other values yield
            // a null result.
            dynamic data = null;

            if (request.ReportType == ReportType.BORROWING_OUTSTANDING)
            {
                data = await iReport.GetBorrowingOutstandings(request);
            }
            else if (request.ReportType == ReportType.BORROWING_UTILISED)
            {
                data = await iReport.GetBorrowingsUtilised(request);
            }
            return Ok(data);
        }

        [Route("api/report/geteefcreport")]
        [HttpPost]
        public async Task<ActionResult<List<RemittancePayment>>> GetEEFCReport(ReportRequest request)
        {
            // Typed as the concrete list rather than dynamic because there is only one branch, and
            // only EEFC_OUTSTANDING fills it.
            List<RemittancePayment> data = null;

            if (request.ReportType == ReportType.EEFC_OUTSTANDING)
            {
                data = await iReport.GetEEFCOutstandings(request);
            }
            // For any ReportType other than EEFC_OUTSTANDING this passes null to Ok.
            return Ok(data);
        }

        [Route("api/report/gettransactiontotal")]
        [HttpPost]
        public async Task<ActionResult<TransactionHeader>> GetTransactionTotal(ReportRequest request)
        {
            // Returns a single TransactionHeader rather than a list, so the body is one JSON
            // object.
            var data = await iReport.GetTransactionTotal(request);
            return Ok(data);
        }

        [Route("api/report/getorderchartdata")]
        [HttpPost]
        public ActionResult<QuarterMonthChartData> GetOrderChartData(ReportRequest request)
        {
            // Called synchronously, so the service's result is complete when Ok receives it.
            var data = iReport.GetOrderChartData(request);
            return Ok(data);
        }

        [Route("api/report/getordersbycurrency")]
        [HttpPost]
        public ActionResult<QuarterMonthCurrencyChartData> GetOrdersByCurrency(ReportRequest request)
        {
            // Also synchronous; the currency breakdown comes back as one
            // QuarterMonthCurrencyChartData object.
            var data = iReport.GetOrdersByCurrency(request);
            return Ok(data);
        }

        [Route("api/report/getordersbyteam")]
        [HttpPost]
        public async Task<ActionResult<List<ChartData>>> GetOrdersByTeam(ReportRequest request)
        {
            // Awaited like most chart endpoints; only the division, client-country and two
            // order-chart actions call the service synchronously.
            var data = await iReport.GetOrdersByTeam(request);
            return Ok(data);
        }

        [Route("api/report/getordersbydivision")]
        [HttpPost]
        public ActionResult<List<ChartData>> GetOrdersByDivision(ReportRequest request)
        {
            // Synchronous call; the result is returned as is, with no filtering or sorting in the
            // controller.
            var data = iReport.GetOrdersByDivision(request);
            return Ok(data);
        }

        [Route("api/report/getordersbyclient")]
        [HttpPost]
        public async Task<ActionResult<List<ChartData>>> GetOrdersByClient(ReportRequest request)
        {
            // Pass-through: ReportRequest goes to the service unchanged and the list goes back
            // unchanged.
            var data = await iReport.GetOrdersByClient(request);
            return Ok(data);
        }

        [Route("api/report/getordersbyproduct")]
        [HttpPost]
        public async Task<ActionResult<List<ChartData>>> GetOrdersByProduct(ReportRequest request)
        {
            // Pass-through, like the other order breakdowns.
            var data = await iReport.GetOrdersByProduct(request);
            return Ok(data);
        }

        [Route("api/report/gethedgeratio")]
        [HttpPost]
        public async Task<ActionResult<List<ChartData>>> GetHedgeRatio(ReportRequest request)
        {
            // Pass-through; the annotated return type is List<ChartData>.
            var data = await iReport.GetHedgeRatio(request);
            return Ok(data);
        }

        [Route("api/report/gethedgeanticipatedbydatetype")]
        [HttpPost]
        public async Task<ActionResult<CurrencyGroupDataList>> GetHedgeAnticipatedByDateType(ReportRequest request)
        {
            // Anticipated, order and invoice hedges by date type all return CurrencyGroupDataList
            // from separate service methods.
            var data = await iReport.GetHedgeAnticipatedByDateType(request);
            return Ok(data);
        }

        [Route("api/report/gethedgeorderbydatetype")]
        [HttpPost]
        public async Task<ActionResult<CurrencyGroupDataList>> GetHedgeOrderByDateType(ReportRequest request)
        {
            // Same shape as the anticipated variant, served by its own service method.
            var data = await iReport.GetHedgeOrderByDateType(request);
            return Ok(data);
        }

        [Route("api/report/gethedgeinvoicebydatetype")]
        [HttpPost]
        public async Task<ActionResult<CurrencyGroupDataList>> GetHedgeInvoiceByDateType(ReportRequest request)
        {
            // Same shape again, for invoices.
            var data = await iReport.GetHedgeInvoiceByDateType(request);
            return Ok(data);
        }

        [Route("api/report/getcurrencywisehedge")]
        [HttpPost]
        public async Task<ActionResult<HedgeCurrencyGroupDataList>> GetCurrencywiseHedge(ReportRequest request)
        {
            // Returns HedgeCurrencyGroupDataList, the type the MTM variant and the bank-wise
            // forward-option endpoints also use.
            var data = await iReport.GetCurrencywiseHedge(request);
            return Ok(data);
        }

        [Route("api/report/getborrowingsbycurrency")]
        [HttpPost]
        public async Task<ActionResult<List<ChartData>>> GetBorrowingsByCurrency(ReportRequest request)
        {
            // Pass-through of the borrowing currency breakdown.
            var data = await iReport.GetBorrowingsByCurrency(request);
            return Ok(data);
        }

        [Route("api/report/getforwardsoptionsbycurrency")]
        [HttpPost]
        public async Task<ActionResult<List<ChartData>>> GetForwardsOptionsByCurrency(ReportRequest request)
        {
            // Pass-through of the forwards and options currency breakdown.
            var data = await iReport.GetForwardsOptionsByCurrency(request);
            return Ok(data);
        }

        [Route("api/report/getcurrencywisehedgemtm")]
        [HttpPost]
        public async Task<ActionResult<HedgeCurrencyGroupDataList>> GetCurrencywiseHedgeMTM(ReportRequest request)
        {
            // Same return type as the plain currency-wise hedge, from a separate service method.
            var data = await iReport.GetCurrencywiseHedgeMTM(request);
            return Ok(data);
        }

        [Route("api/report/getordersbyclientoutstanding")]
        [HttpPost]
        public async Task<ActionResult<List<ChartData>>> GetOrdersByClientOutstanding(ReportRequest request)
        {
            // Pass-through; shares ChartData with the other client breakdowns.
            var data = await iReport.GetOrdersByClientOutstanding(request);
            return Ok(data);
        }

        [Route("api/report/getordersbyclientcountry")]
        [HttpPost]
        public ActionResult<List<ChartData>> GetOrdersByClientCountry(ReportRequest request)
        {
            // Synchronous service call, unlike the awaited client-outstanding endpoint above.
            var data = iReport.GetOrdersByClientCountry(request);
            return Ok(data);
        }

        [Route("api/report/getforwardoptionoutstandingsbybank")]
        [HttpPost]
        public async Task<ActionResult<HedgeCurrencyGroupDataList>> GetForwardOptionOutstandingsByBank(ReportRequest request)
        {
            // Outstanding, utilised and cancelled forward options by bank are three routes with
            // the same request and response types.
            var data = await iReport.GetForwardOptionOutstandingsByBank(request);
            return Ok(data);
        }

        [Route("api/report/getforwardoptionutilisedbybank")]
        [HttpPost]
        public async Task<ActionResult<HedgeCurrencyGroupDataList>> GetForwardOptionUtilisedByBank(ReportRequest request)
        {
            // Same shape as the outstanding-by-bank endpoint.
            var data = await iReport.GetForwardOptionUtilisedByBank(request);
            return Ok(data);
        }

        [Route("api/report/getforwardoptioncancelledbybank")]
        [HttpPost]
        public async Task<ActionResult<HedgeCurrencyGroupDataList>> GetForwardOptionCancelledByBank(ReportRequest request)
        {
            // Same shape as the outstanding-by-bank endpoint.
            var data = await iReport.GetForwardOptionCancelledByBank(request);
            return Ok(data);
        }

        [Route("api/report/getforwardmtmlimitbybank")]
        [HttpPost]
        public async Task<ActionResult<List<ChartData>>> GetForwardMTMLimitByBank(ReportRequest request)
        {
            // Pass-through returning ChartData per bank.
            var data = await iReport.GetForwardMTMLimitByBank(request);
            return Ok(data);
        }

        /// <summary>
        /// Clients reach this action through the route string exactly as spelled here, which
        /// differs from the method name, so changing either side alone would break existing
        /// callers.
        /// </summary>
        [Route("api/report/getborowingoutstandinglimitbybank")]
        [HttpPost]
        public async Task<ActionResult<List<ChartData>>> GetBorrowingOutstandingLimitByBank(ReportRequest request)
        {
            // Pass-through of the service result.
            var data = await iReport.GetBorrowingOutstandingLimitByBank(request);
            return Ok(data);
        }

        [Route("api/report/getforwardsutilisedcancelledbycurrency")]
        [HttpPost]
        public async Task<ActionResult<List<ChartData>>> GetForwardsUtilisedCancelledByCurrency(ReportRequest request)
        {
            // Pass-through of the service result.
            var data = await iReport.GetForwardsUtilisedCancelledByCurrency(request);
            return Ok(data);
        }

        [Route("api/report/getcashflowdata")]
        [HttpPost]
        public async Task<ActionResult<CurrencyGroupDataList>> GetCashflowData(ReportRequest request)
        {
            // Returns CurrencyGroupDataList, the same type as the date-type hedge endpoints.
            var data = await iReport.GetCashflowData(request);
            return Ok(data);
        }

        [Route("api/report/getriskmanagementdata")]
        [HttpPost]
        public async Task<ActionResult<List<RiskManagementData>>> GetRiskManagementData(ReportRequest request)
        {
            // Pass-through returning List<RiskManagementData>.
            var data = await iReport.GetRiskManagementData(request);
            return Ok(data);
        }

        [Route("api/report/getforwardhedging")]
        [HttpPost]
        public async Task<ActionResult<List<ChartData>>> GetForwardHedging(ReportRequest request)
        {
            // Pass-through returning ChartData.
            var data = await iReport.GetForwardHedging(request);
            return Ok(data);
        }

        /// <summary>
        /// The URL says gainloss while the method is GetProfitAndLossData; routing uses only the
        /// attribute, so renaming the method leaves the endpoint unchanged.
        /// </summary>
        [Route("api/report/getgainlossdata")]
        [HttpPost]
        public async Task<ActionResult<CurrencyGroupDataList>> GetProfitAndLossData(ReportRequest request)
        {
            // Delegates to the service's GetGainLossData, matching the route rather than the
            // action name.
            var data = await iReport.GetGainLossData(request);
            return Ok(data);
        }

        [Route("api/report/getunrealisedgainloss")]
        [HttpPost]
        public async Task<ActionResult<List<ChartData>>> GetUnrealisedGainLossData(ReportRequest request)
        {
            // Pass-through of the unrealised gain or loss chart data.
            var data = await iReport.GetUnrealisedGainLossData(request);
            return Ok(data);
        }

        [Route("api/report/geteffectiveratedata")]
        [HttpPost]
        public async Task<ActionResult<List<MISReport>>> GetEffectiveRateData(ReportRequest request)
        {
            // The action is annotated to return MISReport items, the same element type as the MIS
            // report endpoint.
            var data = await iReport.GetEffectiveRateData(request);
            return Ok(data);
        }

        [Route("api/report/getgainlossrates")]
        [HttpPost]
        public async Task<ActionResult<List<GainLossData>>> GetGainLossRates(ReportRequest request)
        {
            // Pass-through returning a list of GainLossData.
            var data = await iReport.GetGainLossRates(request);
            return Ok(data);
        }

        [Route("api/report/gettreasurygainloss")]
        [HttpPost]
        public async Task<ActionResult<GainLossList>> GetTreasuryGainLoss(ReportRequest request)
        {
            // Returns a single GainLossList object instead of a plain list.
            var data = await iReport.GetTreasuryGainLoss(request);
            return Ok(data);
        }

        [Route("api/report/getvariancedata")]
        [HttpPost]
        public async Task<ActionResult<List<QuarterMonthChartData>>> GetVarianceData(ReportRequest request)
        {
            // Returns a list of QuarterMonthChartData, whereas the order chart endpoint returns a
            // single one.
            var data = await iReport.GetVarianceData(request);
            return Ok(data);
        }

        [Route("api/report/geteefcandadvance")]
        [HttpPost]
        public async Task<ActionResult<List<ChartData>>> GetEEFCAndAdvance(ReportRequest request)
        {
            // Pass-through of the combined EEFC and advance chart data.
            var data = await iReport.GetEEFCAndAdvance(request);
            return Ok(data);
        }

        [Route("api/report/getforwardborrowingoutstandingsummary")]
        [HttpPost]
        public async Task<ActionResult<PeriodGroupReport>> GetForwardBorrowingOutstandingSummary(ReportRequest request)
        {
            // Returns one PeriodGroupReport, the same type as the invoice outstanding summary.
            var data = await iReport.GetForwardBorrowingOutstandingSummary(request);
            return Ok(data);
        }

        [Route("api/report/getinvoiceoutstandingsummary")]
        [HttpPost]
        public async Task<ActionResult<PeriodGroupReport>> GetInvoiceOutstandingSummary(ReportRequest request)
        {
            // Pass-through; like every action here it adds no paging or filtering beyond what
            // ReportRequest carries to the service.
            var data = await iReport.GetInvoiceOutstandingSummary(request);
            return Ok(data);
        }
    }
}
