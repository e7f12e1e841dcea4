/*
 * Exposes the forex and analytics endpoints, each of which passes its route, query or body values
 * to the injected IForex service and returns the result with a 200 response. The class-level role
 * check applies to every action, and each action adds its own module check for FOREX, ANALYTICS or
 * both. Rate lists meant for tables are wrapped in a DataTableResponse whose filtered and total
 * counts both equal the list length. Only the performance realisation action takes a multipart
 * upload, turning a spreadsheet into a DataTable before the service sees it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using LanneDor.MELTANIA.BusinessObjects.Interfaces;
using LanneDor.MELTANIA.Common;
using LanneDor.MELTANIA.NPOI;
using LanneDor.MELTANIA.ViewModels;

namespace LanneDor.MELTANIA.Web.API.Controllers
{
    [AuthorizeRole(UserRole.SuperAdmin, UserRole.Standard)]
    [ApiController]
    [Produces("application/json")]
    [Consumes("application/json")]
    public class ForexController : ControllerBase
    {
        /// <summary>
        /// Service that does all data access and calculation; the controller keeps no other state,
        /// so every action's result comes from this reference.
        /// </summary>
        private readonly IForex iForex;
        public ForexController(IForex forex)
        {
            iForex = forex;
        }
        [AuthorizeModule(Module.FOREX)]
        [Route("api/forex/getusertickerdata")]
        [HttpGet]
        public ActionResult<List<UserData>?> GetUserTickerData()
        {
            var ret = iForex.GetUserTickerData();
            return Ok(ret);
        }
        [AuthorizeModule(Module.FOREX)]
        [Route("api/forex/getliverates")]
        [HttpGet]
        public async Task<ActionResult<DataTableResponse<ForexRate>>> GetLiveRates([FromQuery] DataTableRequest request)
        {
            // No paging or filtering happens on the server: the whole list from the service is
            // returned, so with 12 rates both RecordsFiltered and RecordsTotal are 12.
            DataTableResponse<ForexRate> response = new();
            var ret = await iForex.GetLiveRates().ConfigureAwait(false);
            response.Data = ret;
            response.RecordsFiltered = ret.Count;
            response.RecordsTotal = ret.Count;
            // Draw is copied back unchanged so the table client can match this reply to the
            // request that asked for it.
            response.Draw = request.Draw;
            return Ok(response);
        }
        [AuthorizeModule(Module.FOREX)]
        [Route("api/forex/gettoplivefwdrates")]
        [HttpPost]
        public async Task<ActionResult<DataTableResponse<ForexRate>>> GetTopLiveFwdRates(DataTableRequest request)
        {
            DataTableResponse<ForexRate> response = new();
            // The first two entries of Params are passed to the service by position; a request
            // with fewer than two entries throws here before the service is called.
            var ret = await iForex.GetTopLiveFwdRates(request.Params[0], request.Params[1]).ConfigureAwait(false);
            response.Data = ret;
            response.RecordsFiltered = ret.Count;
            response.RecordsTotal = ret.Count;
            response.Draw = request.Draw;
            return Ok(response);
        }
        [AuthorizeModule(Module.FOREX)]
        [Route("api/forex/getspotrates/{currencyName}/{rateType}")]
        [HttpGet]
        public async Task<ActionResult<List<ForexRate>>> GetSpotRates(string currencyName, RateChartType rateType)
        {
            // rateType binds from the route to the RateChartType enum; under ApiController a value
            // that fails to bind gives a 400 response before this line runs.
            var ret = await iForex.GetDBSpotRates(currencyName, rateType).ConfigureAwait(false);
            return Ok(ret);
        }
        [AuthorizeModule(Module.FOREX)]
        [Route("api/forex/getlivemefwdrate/{currencyName}/{month}")]
        [HttpGet]
        public async Task<ActionResult<ForexRate>> GetLiveMEFwdRate(string currencyName, int month)
        {
            // month is passed through as given, with no range check in this action.
            var ret = await iForex.GetLiveMEFwdRate(currencyName, month).ConfigureAwait(false);
            return Ok(ret);
        }
        [AuthorizeModule(Module.ANALYTICS)]
        [Route("api/forex/calcforwardrate")]
        [HttpPost]
        public async Task<ActionResult<DataTableResponse<ForexRate>>> CalcForwardRate(List<Calculator> request)
        {
            // Unlike the other table endpoints, Draw is left unset, because the body is a plain
            // list of Calculator entries with no table fields.
            DataTableResponse<ForexRate> response = new();
            var ret = await iForex.CalcForwardRate(request).ConfigureAwait(false);
            response.Data = ret;
            response.RecordsFiltered = ret.Count;
            response.RecordsTotal = ret.Count;
            return Ok(response);
        }
        [AuthorizeModule(Module.ANALYTICS)]
        [Route("api/forex/calcoptionrate")]
        [HttpPost]
        public ActionResult<OptionCalcResponse?> CalcOptionRate(OptionCalc request)
        {
            // The service call is synchronous, so this action does not await.
            var ret = iForex.CalcOptionRate(request);
            return Ok(ret);
        }
        /// <summary>
        /// Lists both modules, so this single-rate lookup is guarded for forex screens and
        /// analytics screens alike.
        /// </summary>
        [AuthorizeModule(Module.FOREX, Module.ANALYTICS)]
        [Route("api/forex/getliverate/{currencyName}")]
        [HttpGet]
        public async Task<ActionResult<ForexRate>> GetLiveRate(string currencyName)
        {
            var ret = await iForex.GetLiveRate(currencyName).ConfigureAwait(false);
            return Ok(ret);
        }
        [AuthorizeModule(Module.ANALYTICS)]
        [Route("api/forex/calcbacktesting")]
        [HttpPost]
        public async Task<ActionResult<List<BackTestingCalcResponse>>> CalcBackTesting(Calculator request)
        {
            var ret = await iForex.CalcBackTesting(request).ConfigureAwait(false);
            return Ok(ret);
        }
        [AuthorizeModule(Module.ANALYTICS)]
        [Route("api/forex/calcperformancerealisation")]
        [HttpPost]
        [Consumes("multipart/form-data")]
        public async Task<ActionResult<List<PerformanceRealisationCalc>>> CalcPerformanceRealisation(IFormFile file)
        {
            // The upload stream stays open until the method returns, which covers both the import
            // and the awaited service call.
            using var fs = file.OpenReadStream();
            var import = new NPOIXSSFImport(fs);
            // The spreadsheet becomes a DataTable here, so the service works on rows rather than
            // on the uploaded file.
            var dt = import.WorkbookToDataTable();
            var ret = await iForex.CalcPerformanceRealisation(dt).ConfigureAwait(false);
            return Ok(ret);
        }
        [AuthorizeModule(Module.ANALYTICS)]
        [Route("api/forex/calcfuturemtm")]
        [HttpPost]
        public async Task<ActionResult<FutureMTMCalcResponse?>> CalcFutureMTM(FutureMTMCalc request)
        {
            var ret = await iForex.CalcFutureMTM(request).ConfigureAwait(false);
            return Ok(ret);
        }
        [AuthorizeModule(Module.ANALYTICS)]
        [Route("api/forex/calcadditionalhedgecalc")]
        [HttpPost]
        public async Task<ActionResult<List<AdditionalHedgeCalc>>> CalcAdditionalHedgeCalc(AdditionalHedgeCalcRequest request)
        {
            var ret = await iForex.CalcAdditionalHedgeCalc(request).ConfigureAwait(false);
            return Ok(ret);
        }
        [AuthorizeModule(Module.ANALYTICS)]
        [Route("api/forex/calcedcpremuim/{currencyName}/{contractType}/{date}")]
        [HttpGet]
        public async Task<ActionResult<EDCPremiumCalc?>> CalcEDCPremium(string currencyName, ContractType contractType, DateTime date)
        {
            // date binds from the route as a DateTime and is passed on with the currency and
            // contract type unchanged.
            var ret = await iForex.CalcEDCPremium(currencyName, contractType, date).ConfigureAwait(false);
            return Ok(ret);
        }
        [AuthorizeModule(Module.ANALYTICS)]
        [Route("api/forex/calcpivottable/{currencyName}")]
        [HttpGet]
        public async Task<ActionResult<PivotTableCalc?>> CalcPivotTable(string currencyName)
        {
            var ret = await iForex.CalcPivotTable(currencyName).ConfigureAwait(false);
            return Ok(ret);
        }
        [AuthorizeModule(Module.ANALYTICS)]
        [Route("api/forex/calcstrategy")]
        [HttpPost]
        public async Task<ActionResult<StrategyCalcResponse?>> CalcStrategy(StrategyCalcRequest request)
        {
            var ret = await iForex.CalcStrategy(request).ConfigureAwait(false);
            return Ok(ret);
        }
    }
}
