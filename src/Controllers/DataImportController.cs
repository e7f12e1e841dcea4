/*
 * Accepts an uploaded Excel workbook, reads it into a DataTable, and hands that table to the one
 * IDataImport routine that matches the refType in the route, once the caller's claims allow that
 * kind of import. Order, shipment, invoice, forward, borrowing and remittance imports need Orders
 * module access or an admin role, while company, client, brand, product, bank account, vessel and
 * marketing-user imports need an admin role. HasModuleAccess and IsAdminUser both read claims from
 * the current HttpContext user. A second action returns ready-made blank templates from the
 * storage folder.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using LanneDor.MELTANIA.BusinessObjects.Interfaces;
using LanneDor.MELTANIA.Common;
using LanneDor.MELTANIA.NPOI;

namespace LanneDor.MELTANIA.Web.API.Controllers
{
    [ApiExplorerSettings(IgnoreApi = true), AuthorizeRole(UserRole.Master, UserRole.Standard), ApiController]
    public class DataImportController : ControllerBase
    {
        /// <summary>
        /// Performs the actual import of each table kind; this controller only chooses which of its
        /// methods to call.
        /// </summary>
        private readonly IDataImport iDataImport;
        /// <summary>
        /// Supplies StoragePath, the root under which the ExcelTemplates folder is looked up.
        /// </summary>
        private readonly AppSetting setting;
        public DataImportController(IDataImport dataImport, AppSetting appSetting)
        {
            iDataImport = dataImport;
            setting = appSetting;
        }

        [Route("api/dataimport/uploadexceldata/{refType}/{forwardType}/{remittancePaymentType}"), HttpPost]
        public async Task<ActionResult> UploadExcelData(IFormFile file, DTable refType, ForwardType forwardType, RemittancePaymentType remittancePaymentType)
        {
            // The stream stays open across the whole branch chain, but the workbook is read into
            // the DataTable before any branch runs, so the import routines work on the in-memory
            // table.
            using (Stream fs = file.OpenReadStream())
            {
                NPOIXSSFImport import = new NPOIXSSFImport(fs);
                System.Data.DataTable dataTable = import.WorkbookToDataTable();
                // Each branch pairs one refType with a permission check. If the type matches but
                // the check fails, evaluation moves on to later branches and ends in the final
                // else, so an unauthorised caller gets the same result as an unknown refType. The
                // workbook has already been parsed by then. The first 13 branches use
                // HasModuleAccess with Module.Orders.
                if (refType == DTable.Orders && HasModuleAccess(Module.Orders))
                {
                    await iDataImport.ProcessOrderExcelData(dataTable);
                    return Ok(true);
                }
                else if (refType == DTable.OrderUpdate && HasModuleAccess(Module.Orders))
                {
                    await iDataImport.ProcessOrderUpdateExcelData(dataTable);
                    return Ok(true);
                }
                else if (refType == DTable.Shipments && HasModuleAccess(Module.Orders))
                {
                    await iDataImport.ProcessShipmentExcelData(dataTable);
                    return Ok(true);
                }
                else if (refType == DTable.ShipmentUpdate && HasModuleAccess(Module.Orders))
                {
                    await iDataImport.ProcessShipmentUpdateExcelData(dataTable);
                    return Ok(true);
                }
                else if (refType == DTable.Invoice && HasModuleAccess(Module.Orders))
                {
                    await iDataImport.ProcessInvoiceExcelData(dataTable);
                    return Ok(true);
                }
                else if (refType == DTable.InvoiceUpdate && HasModuleAccess(Module.Orders))
                {
                    await iDataImport.ProcessInvoiceUpdateExcelData(dataTable);
                    return Ok(true);
                }
                else if (refType == DTable.ForwardOption && HasModuleAccess(Module.Orders))
                {
                    // forwardType is passed only to the four forward branches, and
                    // remittancePaymentType only to the remittance branch; every other branch
                    // ignores both.
                    await iDataImport.ProcessForwardOptionExcelData(dataTable, forwardType);
                    return Ok(true);
                }
                else if (refType == DTable.ForwardOptionUpdate && HasModuleAccess(Module.Orders))
                {
                    await iDataImport.ProcessForwardOptionUpdateExcelData(dataTable, forwardType);
                    return Ok(true);
                }
                else if (refType == DTable.ForwardItem && HasModuleAccess(Module.Orders))
                {
                    await iDataImport.ProcessForwardItemExcelData(dataTable, forwardType);
                    return Ok(true);
                }
                else if (refType == DTable.ForwardItemUpdate && HasModuleAccess(Module.Orders))
                {
                    await iDataImport.ProcessForwardItemUpdateExcelData(dataTable, forwardType);
                    return Ok(true);
                }
                else if (refType == DTable.Borrowing && HasModuleAccess(Module.Orders))
                {
                    await iDataImport.ProcessBorrowingExcelData(dataTable);
                    return Ok(true);
                }
                else if (refType == DTable.BorrowingUpdate && HasModuleAccess(Module.Orders))
                {
                    await iDataImport.ProcessBorrowingUpdateExcelData(dataTable);
                    return Ok(true);
                }
                else if (refType == DTable.RemittancePayment && HasModuleAccess(Module.Orders))
                {
                    await iDataImport.ProcessRemittancePaymentExcelData(dataTable, remittancePaymentType);
                    return Ok(true);
                }
                else if (refType == DTable.Company && IsAdminUser())
                {
                    await iDataImport.ProcessCompanyExcelData(dataTable);
                    return Ok(true);
                }
                else if (refType == DTable.CompanyAddress && IsAdminUser())
                {
                    await iDataImport.ProcessCompanyAddressExcelData(dataTable);
                    return Ok(true);
                }
                else if (refType == DTable.CompanyDivision && IsAdminUser())
                {
                    await iDataImport.ProcessCompanyDivisionExcelData(dataTable);
                    return Ok(true);
                }
                else if (refType == DTable.CompanyExposure && IsAdminUser())
                {
                    await iDataImport.ProcessCompanyExposureExcelData(dataTable);
                    return Ok(true);
                }
                else if (refType == DTable.CompanyTurnover && IsAdminUser())
                {
                    await iDataImport.ProcessCompanyTurnoverExcelData(dataTable);
                    return Ok(true);
                }
                else if (refType == DTable.MarketingUser && IsAdminUser())
                {
                    await iDataImport.ProcessMarketingUserExcelData(dataTable);
                    return Ok(true);
                }
                else if (refType == DTable.Client && IsAdminUser())
                {
                    await iDataImport.ProcessClientExcelData(dataTable);
                    return Ok(true);
                }
                else if (refType == DTable.Brand && IsAdminUser())
                {
                    await iDataImport.ProcessBrandExcelData(dataTable);
                    return Ok(true);
                }
                else if (refType == DTable.Product && IsAdminUser())
                {
                    await iDataImport.ProcessProductExcelData(dataTable);
                    return Ok(true);
                }
                else if (refType == DTable.BankAccount && IsAdminUser())
                {
                    await iDataImport.ProcessBankExcelData(dataTable);
                    return Ok(true);
                }
                else if (refType == DTable.Vessels && IsAdminUser())
                {
                    await iDataImport.ProcessVesselExcelData(dataTable);
                    return Ok(true);
                }
                else
                {
                    // Reached both for a refType with no branch and for a caller without the
                    // needed access; the response is still 200, with false as the body.
                    return Ok(false);
                }
            }
        }

        [Route("api/dataimport/downloadexceltemplate/{refType}/{forwardType}"), HttpGet]
        public async Task<ActionResult> DownloadExcelTemplate(DTable refType, ForwardType forwardType)
        {
            // Without a forward type, the template name is the enum name: DTable.Invoice gives
            // InvoiceTemplate.xlsx.
            string fileName = $"{refType}Template.xlsx";
            // For ForwardType.Option, every "Forward" in the name becomes "Option", so ForwardItem
            // looks for OptionItemTemplate.xlsx. Any other non-Nil forward type keeps the refType
            // name unchanged.
            if (forwardType != ForwardType.Nil)
            {
                string type = refType.ToString();
                if (forwardType == ForwardType.Option)
                {
                    type = type.Replace("Forward", "Option");
                }
                fileName = $"{type}Template.xlsx";
            }
            // Templates must sit in an ExcelTemplates folder directly under StoragePath, with
            // exactly the name built above.
            string filePath = Path.Combine(setting.StoragePath, "ExcelTemplates", fileName);
            if (System.IO.File.Exists(filePath))
            {
                var provider = new Microsoft.AspNetCore.StaticFiles.FileExtensionContentTypeProvider();
                // The content type comes from the file extension; an unmapped extension falls back
                // to a generic binary type.
                if (!provider.TryGetContentType(filePath, out string contentType))
                {
                    contentType = "application/octet-stream";
                }
                // The whole template is read into memory and sent with fileName as the download
                // name.
                var fileBytes = await System.IO.File.ReadAllBytesAsync(filePath);
                return File(fileBytes, contentType, fileName);
            }
            // A missing template raises ExceptionEx instead of returning a file result.
            throw new ExceptionEx("File not found.");
        }

        /// <summary>
        /// Admins pass without any module check. Other users pass only if the comma-separated
        /// "usermodules" claim names the requested module, matched case-insensitively, so a claim
        /// of "orders" grants Module.Orders. An empty claim value denies access.
        /// </summary>
        private bool HasModuleAccess(Module module)
        {
            var isAccess = false;
            if (IsAdminUser())
            {
                isAccess = true;
            }
            else
            {
                // The claim has to exist: FirstOrDefault yields null when it is missing, and
                // reading Value then throws.
                var userModules = HttpContext.User.Claims.FirstOrDefault(f => f.Type == "usermodules").Value;
                if (!string.IsNullOrEmpty(userModules))
                {
                    // Enum.Parse throws on any entry that is not a Module name, so a single bad
                    // entry fails the whole check instead of being skipped.
                    var modules = userModules.Split(',').Select(s => (Module)Enum.Parse(typeof(Module), s, true)).ToList();
                    foreach (var item in modules)
                    {
                        if (item == module)
                        {
                            isAccess = true;
                            break;
                        }
                    }
                }
            }
            return isAccess;
        }

        /// <summary>
        /// Reads the "userrole" claim case-insensitively and treats only Super and Master as admin;
        /// Standard and every other role are not. The claim must be present and hold a valid
        /// UserRole name, or the lookup or parse throws.
        /// </summary>
        private bool IsAdminUser()
        {
            var isAdmin = false;
            var userRole = (UserRole)Enum.Parse(typeof(UserRole), HttpContext.User.Claims.FirstOrDefault(f => f.Type == "userrole").Value, true);
            if (userRole == UserRole.Super || userRole == UserRole.Master)
            {
                isAdmin = true;
            }
            return isAdmin;
        }
    }
}
