using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Linq;
using System.Threading.Tasks;
using LanneDor.MELTANIA.BusinessObjects.Interfaces;
using LanneDor.MELTANIA.Common;
using LanneDor.MELTANIA.ViewModels;

namespace LanneDor.MELTANIA.Web.API.Controllers
{
    /// <summary>
    /// The Super Admin controller.
    /// </summary>
    [ApiExplorerSettings(IgnoreApi = true)]
    [AuthorizeRole(UserRole.SuperAdmin)]
    [ApiController]
    public class SuperAdminController : ControllerBase
    {
        #region Variables

        private readonly ISuperAdmin iSuperAdmin;

        #endregion

        #region Constructors

        /// <summary>
        /// Creates an instance of SuperAdminController.
        /// </summary>
        /// <param name="superAdmin"></param>
        public SuperAdminController(ISuperAdmin superAdmin)
        {
            iSuperAdmin = superAdmin;
        }
        #endregion

        #region ActionResults

        /// <summary>
        /// Gets all the modules.
        /// </summary>
        /// <returns>Returns all the modules.</returns>
        [Route("api/superadmin/getmodules")]
        [HttpGet]
        public ActionResult GetModules()
        {
            var result = this.iSuperAdmin.GetModules();
            return Ok(result);
        }

        /// <summary>
        /// Gets all the master companies.
        /// </summary>
        /// <param name="request">Datatble request.</param>
        /// <returns>Returns all the master companies.</returns>
        [Route("api/superadmin/getmastercompanies")]
        [HttpGet]
        public ActionResult GetMasterCompanies([FromQuery]DataTableRequest request)
        {
            DataTableResponse<Company> response = new DataTableResponse<Company>();
            var result = iSuperAdmin.GetMasterCompanies();
            response.Data = result;
            // The whole list is returned at once, so the filtered and total counts are both the
            // full count. The request's paging, search and ordering values are not applied here;
            // only Draw is read.
            response.RecordsFiltered = result.Count;
            response.RecordsTotal = result.Count;
            // Draw is echoed back so the grid can match this response to the request that asked
            // for it. For example, a request with Draw 3 gets Draw 3 back.
            response.Draw = request.Draw;
            return Ok(response);
        }

        /// <summary>
        /// Gets the authenticated company's master companies.
        /// </summary>
        /// <returns>Returns the authenticated company's master companies.</returns>
        [Route("api/superadmin/getauthmastercompanies")]
        [HttpGet]
        public async Task<ActionResult> GetAuthMasterCompanies()
        {
            var result = await iSuperAdmin.GetAuthMasterCompanies();
            return Ok(result);
        }

        /// <summary>
        /// Gets a master company by guid.
        /// </summary>
        /// <param name="companyGuid">The guid of the company to get.</param>
        /// <returns>A master company.</returns>
        [Route("api/superadmin/getmastercompanybyid/{companyGuid}")]
        [HttpGet]
        public ActionResult GetMasterCompanyById(Guid companyGuid)
        {
            var result = this.iSuperAdmin.GetMasterCompanyById(companyGuid);
            return Ok(result);
        }

        /// <summary>
        /// Creates a new master company.
        /// </summary>
        /// <param name="model">The master company data.</param>
        /// <returns>A value indicating if the operation is successfull.</returns>
        [Route("api/superadmin/createmastercompany")]
        [HttpPost]
        public ActionResult CreateMasterCompany(Company model)
        {
            // A null user means the master company is created without a linked sign-up
            // registration. ProcessRegistration is the path that passes a user.
            this.iSuperAdmin.CreateMasterAccount(model, null);
            return Ok(true);
        }

        /// <summary>
        /// Updates a master company.
        /// </summary>
        /// <param name="model">The master company data.</param>
        /// <returns>A value indicating if the operation is successfull.</returns>
        [Route("api/superadmin/updatemastercompany")]
        [HttpPost]
        public ActionResult UpdateMasterCompany(Company model)
        {
            // True is returned whenever UpdateMasterCompany returns without throwing, and nothing
            // it returns is checked.
            this.iSuperAdmin.UpdateMasterCompany(model);
            return Ok(true);
        }

        /// <summary>
        /// Saves a mater company's settings.
        /// </summary>
        /// <param name="model">The master company's setting.</param>
        /// <returns>A value indicating if the operation is successfull.</returns>
        [Route("api/superadmin/savemastercompanysetting")]
        [HttpPost]
        public async Task<ActionResult> SaveMasterCompanySetting(CompanySetting model)
        {
            // The setting is awaited before responding, so true is sent only after the save has
            // finished.
            await this.iSuperAdmin.SaveMasterCompanySetting(model);
            return Ok(true);
        }

        /// <summary>
        /// Gets a master company's setting.
        /// </summary>
        /// <param name="masterCompanyGuid">The guid of the master company.</param>
        /// <returns>The master company's setting.</returns>
        [Route("api/superadmin/getmastercompanysetting/{masterCompanyGuid}")]
        [HttpGet]
        public async Task<ActionResult> GetMasterCompanySetting(Guid masterCompanyGuid)
        {
            var result = await this.iSuperAdmin.GetMasterCompanySetting(masterCompanyGuid);
            return Ok(result);
        }

        /// <summary>
        /// Deletes a master company.
        /// </summary>
        /// <param name="companyGuid">The master company's guid.</param>
        /// <returns>A value indicating if the master company is deleted.</returns>
        [Route("api/superadmin/deletemastercompany/{companyGuid}")]
        [HttpDelete]
        public ActionResult DeleteMasterCompany(Guid companyGuid)
        {
            // The service result is returned as it stands, so the caller reads whether the company
            // was actually deleted from the body and not from the status code.
            var result = this.iSuperAdmin.DeleteMasterCompany(companyGuid);
            return Ok(result);
        }

        /// <summary>
        /// Gets a company's modules.
        /// </summary>
        /// <param name="companyGuid">The company guid.</param>
        /// <returns>Returns a company's modules.</returns>
        [Route("api/superadmin/getcompanymodules/{companyGuid}")]
        [HttpGet]
        public ActionResult GetCompanyModules(Guid companyGuid)
        {
            var result = this.iSuperAdmin.GetCompanyModules(companyGuid);
            return Ok(result);
        }

        /// <summary>
        /// Gets all the registrations.
        /// </summary>
        /// <param name="request">Datatble request.</param>
        /// <returns>Returns all the registrations.</returns>
        [Route("api/superadmin/getregistrations")]
        [HttpGet]
        public ActionResult GetRegistrations([FromQuery]DataTableRequest request)
        {
            DataTableResponse<User> response = new DataTableResponse<User>();
            // As with master companies, every registration is returned in one page and both counts
            // equal the list size. Only Draw is taken from the request.
            var result = iSuperAdmin.GetRegistrations();
            response.Data = result;
            response.RecordsFiltered = result.Count;
            response.RecordsTotal = result.Count;
            response.Draw = request.Draw;
            return Ok(response);
        }

        /// <summary>
        /// Gets a registration by registration guid and user guid.
        /// </summary>
        /// <param name="userGuid">The guid of the user to get.</param>
        /// <param name="registrationGuid">The registration guid.</param>
        /// <returns>A registration.</returns>
        [Route("api/superadmin/getregistrationbyid/{userGuid}/{registrationGuid}")]
        [HttpGet]
        public ActionResult GetRegistrationById(Guid userGuid, Guid registrationGuid)
        {
            var result = this.iSuperAdmin.GetRegistrationById(userGuid, registrationGuid);
            return Ok(result);
        }

        /// <summary>
        /// Approves a sign up registration.
        /// </summary>
        /// <param name="model">The registration details.</param>
        /// <returns>A value indicating if the operation is successfull.</returns>
        [Route("api/superadmin/processregistration")]
        [HttpPost]
        public ActionResult ProcessRegistration(User model)
        {
            // Approving a registration uses the same CreateMasterAccount path as creating a
            // company directly. The master company comes from the posted user, and the user itself
            // is passed as the second argument.
            this.iSuperAdmin.CreateMasterAccount(model.MasterCompany, model);
            return Ok(true);
        }

        /// <summary>
        /// Deletes a registration request.
        /// </summary>
        /// <param name="userGuid">The user guid.</param>
        /// <param name="registrationGuid">The registration guid.</param>
        /// <returns >A value indicating if the operation is successfull.</returns>
        [Route("api/superadmin/deleteregistration/{userGuid}/{registrationGuid}")]
        [HttpDelete]
        public ActionResult DeleteRegistration(Guid userGuid, Guid registrationGuid)
        {
            // Both guids come from the route, so deleting a registration needs the user guid and
            // the registration guid together.
            var result = this.iSuperAdmin.DeleteRegistration(userGuid, registrationGuid);
            return Ok(result);
        }

        /// <summary>
        /// Sends a activation link to the specified user.
        /// </summary>
        /// <param name="model">The user model.</param>
        [Route("api/superadmin/sendactivationlink")]
        [HttpPost]
        public ActionResult SendActivationLink(User model)
        {
            var result = iSuperAdmin.SendActivationLink(model);
            // The ObjectResult is wrapped inside Ok, so the body is the serialized ObjectResult
            // with the service result in its Value property, not the bare result like the other
            // actions return.
            return Ok(new ObjectResult(result));
        }

        /// <summary>
        /// Gets the log types.
        /// </summary>
        /// <returns>A dictionary of log Types.</returns>
        [Route("api/superadmin/getlogtypes")]
        [HttpGet]
        public ActionResult GetLogTypes()
        {
            // Only these three values are left out of the map, and every other LogTypes member is
            // listed. Keys are the numeric enum values, so two members that share a number would
            // make ToDictionary throw. Each label is the member name passed through ToTitleCase.
            var logTypes = Enum.GetValues(typeof(LogTypes))
                   .Cast<LogTypes>()
                   .Where(e => e != LogTypes.None 
                            && e != LogTypes.BadRequest
                            && e != LogTypes.InvalidSession)
                   .ToDictionary(t => (int)t, t => t.ToString().ToTitleCase());
            return Ok(logTypes);
        }

        /// <summary>
        /// Gets users of all the master companies.
        /// </summary>
        /// <param name="request"></param>
        /// <returns>Users of all master companies.</returns>
        [Route("api/superadmin/getauthusers")]
        [HttpGet]
        public async Task<ActionResult> GetAuthUsers([FromQuery]DataTableRequest request)
        {
            DataTableResponse<User> response = new DataTableResponse<User>();
            // Users of all master companies are returned together, so the filtered and total
            // counts are the same. Only Draw is read from the request.
            var result = await iSuperAdmin.GetAuthUsers();
            response.Data = result;
            response.RecordsFiltered = result.Count;
            response.RecordsTotal = result.Count;
            response.Draw = request.Draw;
            return Ok(response);
        }

        /// <summary>
        /// Moves the specified user to another master company.
        /// </summary>
        /// <param name="userGuid">The user Guid.</param>
        /// <param name="oldMasterCompanyGuid">The old master company guid.</param>
        /// <param name="newMasterCompanyGuid">The new master company guid.</param>
        /// <returns>A value indicating if the operation is successfull.</returns>
        [Route("api/superadmin/updateauthuser/{userGuid}/{oldMasterCompanyGuid}/{newMasterCompanyGuid}")]
        [HttpPost]
        public async Task<ActionResult> UpdateAuthUser(Guid userGuid, Guid oldMasterCompanyGuid, Guid newMasterCompanyGuid)
        {
            // The old master company guid is passed along with the new one, so the move is made
            // from a stated company rather than from whatever company the user is in now. The
            // action returns true once the call finishes without throwing.
            await iSuperAdmin.UpdateAuthUser(userGuid, oldMasterCompanyGuid, newMasterCompanyGuid);
            return Ok(true);
        }
        #endregion
    }
}
