/*
 * Declares the file operations of the business layer: a logo for an optional company, files listed
 * by a referencing row and its table type, lookup by id, upload of a FileChunkData, and deletion.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using LanneDor.MELTANIA.Common;
using LanneDor.MELTANIA.ViewModels;

namespace LanneDor.MELTANIA.BusinessObjects.Interfaces
{
    public interface IFile
    {
        string GetLogo(Guid? companyGuid);
        List<FileData> GetFiles(Guid refGuid, DTable refType);
        FileData GetFileById(Guid fileGuid);
        FileChunkData UploadFile(FileChunkData model);
        void DeleteFile(Guid fileGuid);
    }
}
