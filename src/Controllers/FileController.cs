/*
 * Exposes file operations over HTTP by passing each request straight to IFile: logo lookup,
 * listing and fetching stored files, chunked upload and deletion. The controller keeps no state of
 * its own and only shapes responses, such as the table envelope for file lists.
 */
using Microsoft.AspNetCore.Mvc;
using System;
using LanneDor.MELTANIA.BusinessObjects.Interfaces;
using LanneDor.MELTANIA.Common;
using LanneDor.MELTANIA.ViewModels;

namespace LanneDor.MELTANIA.Web.API.Controllers
{
    [AuthorizeRole(UserRole.Master, UserRole.Standard), ApiController]
    [Consumes("application/json")]
    [Produces("application/json")]
    public class FileController : ControllerBase
    {
        #region [CONSTRUCTOR]

        private readonly IFile iFile;

        public FileController(IFile file)
        {
            iFile = file;
        }

        #endregion

        [Route("api/file/getlogo"), HttpGet]
        public ActionResult<string> GetLogo()
        {
            // Passes null where the other two logo routes pass a Guid; both Guid routes reach the
            // same IFile.GetLogo call.
            string logo = iFile.GetLogo(null);
            return Ok(new ObjectResult(logo));
        }

        [Route("api/file/getlogobyid/{masterCompanyGuid}"), HttpGet]
        public ActionResult<string> GetLogoById(Guid masterCompanyGuid)
        {
            string logo = iFile.GetLogo(masterCompanyGuid);
            return Ok(new ObjectResult(logo));
        }

        [Route("api/file/getlogobycompanyid/{companyGuid}"), HttpGet]
        public ActionResult<string> GetLogoByCompanyId(Guid companyGuid)
        {
            string logo = iFile.GetLogo(companyGuid);
            return Ok(new ObjectResult(logo));
        }

        [Route("api/file/getfiles/{refGuid}/{refType}"), HttpGet]
        public ActionResult<DataTableResponse<FileData>> GetFiles(Guid refGuid, DTable refType, [FromQuery] DataTableRequest request)
        {
            DataTableResponse<FileData> response = new DataTableResponse<FileData>();
            var files = iFile.GetFiles(refGuid, refType);
            response.Data = files;
            response.RecordsFiltered = files.Count;
            response.RecordsTotal = files.Count;
            // Draw is echoed so the caller can match this response to the request that produced
            // it.
            response.Draw = request.Draw;
            return Ok(response);
        }

        [Route("api/file/getfilebyid/{fileGuid}"), HttpGet]
        public ActionResult<FileData> GetFileById(Guid fileGuid)
        {
            return Ok(iFile.GetFileById(fileGuid));
        }

        [Route("api/file/uploadfilechunk"), HttpPost]
        public ActionResult<FileChunkData> UploadFileChunk(FileChunkData model)
        {
            // Each call handles one FileChunkData and returns whatever IFile.UploadFile produces
            // for it, so any chunk bookkeeping happens there.
            return Ok(iFile.UploadFile(model));
        }

        [Route("api/file/deletefile/{fileGuid}"), HttpDelete]
        public ActionResult<bool> DeleteFile(Guid fileGuid)
        {
            iFile.DeleteFile(fileGuid);
            // true is returned whenever DeleteFile returns without throwing; the result carries no
            // other outcome.
            return Ok(true);
        }
    }
}
