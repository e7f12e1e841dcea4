/*
 * Serves lookup data to clients: countries, currencies, hedge currencies, address types, year
 * types and year lists. Each action passes its route values to the injected IGeneric service and
 * returns the result unchanged with a 200 response. Only the two company-scoped actions carry a
 * role check. The only change made to any input is that a null year type is replaced with MONTHLY.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc;
using LanneDor.MELTANIA.BusinessObjects.Interfaces;
using LanneDor.MELTANIA.Common;
using LanneDor.MELTANIA.ViewModels;

namespace LanneDor.MELTANIA.Web.API.Controllers
{
    [ApiController]
    [Produces("application/json")]
    [Consumes("application/json")]
    public class GenericController : ControllerBase
    {
        /// <summary>
        /// Source of all lookup data; nothing is cached or changed in this class.
        /// </summary>
        private readonly IGeneric iGeneric;
        public GenericController(IGeneric generic)
        {
            iGeneric = generic;
        }
        /// <summary>
        /// No authorization attribute is set on this action or on the class, unlike the
        /// company-scoped actions below.
        /// </summary>
        [Route("api/generic/getauthcountries")]
        [HttpGet]
        public ActionResult<List<Country>?> GetAuthCountries()
        {
            var ret = iGeneric.GetAuthCountries();
            return Ok(ret);
        }
        [Route("api/generic/getauthcurrencies")]
        [HttpGet]
        public ActionResult<List<Currency>?> GetAuthCurrencies()
        {
            var ret = iGeneric.GetAuthCurrencies();
            return Ok(ret);
        }
        [Route("api/generic/getcountries")]
        [HttpGet]
        public ActionResult<List<Country>?> GetCountries()
        {
            var ret = iGeneric.GetCountries();
            return Ok(ret);
        }
        [Route("api/generic/getcurrencies")]
        [HttpGet]
        public ActionResult<List<Currency>?> GetCurrencies()
        {
            var ret = iGeneric.GetCurrencies();
            return Ok(ret);
        }
        /// <summary>
        /// The role check is applied per action here because only these two company-scoped lookups
        /// need it.
        /// </summary>
        [AuthorizeRole(UserRole.SuperAdmin, UserRole.Standard)]
        [Route("api/generic/getcompanycurrencies/{companyGuid}")]
        [HttpGet]
        public ActionResult<List<Currency>?> GetCompanyCurrencies(Guid companyGuid)
        {
            var ret = iGeneric.GetCompanyCurrencies(companyGuid);
            return Ok(ret);
        }
        [AuthorizeRole(UserRole.SuperAdmin, UserRole.Standard)]
        [Route("api/generic/Gethedgecurrencies/{companyGuid}/{tradeType}")]
        [HttpGet]
        public ActionResult<List<HedgeCurrency>?> GetHedgeCurrencies(Guid companyGuid, TradeType tradeType)
        {
            // The third argument is fixed at false, so callers of this route cannot change that
            // option.
            var ret = iGeneric.GetHedgeCurrencies(companyGuid, tradeType, false);
            return Ok(ret);
        }
        [Route("api/generic/getaddresstypes")]
        [HttpGet]
        public ActionResult<Dictionary<int, string>?> GetAddressTypes()
        {
            var ret = iGeneric.GetAddressTypes();
            return Ok(ret);
        }
        [Route("api/generic/getyeartypes")]
        [HttpGet]
        public ActionResult<Dictionary<int, string>?> GetYearTypes()
        {
            var ret = iGeneric.GetYearTypes();
            return Ok(ret);
        }
        [Route("api/generic/getyearsbytype/{yearType}")]
        [HttpGet]
        public ActionResult<List<KeyValue>?> GetYearsByType(YearType? yearType)
        {
            // Guards the null case so that .Value on the next line cannot throw; a null year type
            // is treated as MONTHLY.
            yearType ??= YearType.MONTHLY;
            var ret = iGeneric.GetYearsByType(yearType.Value);
            return Ok(ret);
        }
    }
}
