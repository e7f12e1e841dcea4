/*
 * Stores uploaded files as a database row plus a folder of separately encrypted chunk files, and
 * reads them back. UploadFile runs once per chunk: the first call, without a FileGuid, creates the
 * row and folder. Later calls pass back the returned FileGuid so their chunks land in the same
 * folder. GetLogo decrypts a company's newest file into a data URI, and DeleteFile removes the row
 * and then the folder; all of them share GetAes, so reading needs the same configured key and IV
 * that writing used.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using LanneDor.MELTANIA.BusinessObjects.Interfaces;
using LanneDor.MELTANIA.Common;
using LanneDor.MELTANIA.DataAccessObjects;
using LanneDor.MELTANIA.ViewModels;

namespace LanneDor.MELTANIA.BusinessObjects
{
    /// <summary>Uploaded files: a row each, and a folder under StoragePath holding one AES-256 encrypted file per chunk.</summary>
    public class FileBO : IFile
    {
        private readonly MeltaniaContext db;
        private readonly AppSetting setting;

        public FileBO(MeltaniaContext context, AppSetting appSetting)
        {
            db = context;
            setting = appSetting;
        }

        /// <summary>
        /// Each call builds a fresh Aes from the configured base64 key and IV with the default mode
        /// and padding, so every chunk is padded on its own and has to be decrypted on its own.
        /// </summary>
        private Aes GetAes()
        {
            var aes = Aes.Create();
            aes.Key = Convert.FromBase64String(setting.EncryptionKey.Key);
            aes.IV = Convert.FromBase64String(setting.EncryptionKey.IV);
            return aes;
        }

        /// <summary>The logo is the latest file attached to the company; null stands for the signed-in user's master company.</summary>
        public string GetLogo(Guid? companyGuid)
        {
            companyGuid ??= db.TenantGuid;
            var file = db.Files.Where(f => f.RefGuid == companyGuid && f.RefType == DTable.Company).OrderByDescending(f => f.CreatedDate).FirstOrDefault();
            if (file == null || !Directory.Exists(file.FilePath)) { return null; }
            using var aes = GetAes();
            using var output = new MemoryStream();
            // One decryptor per chunk file strips that chunk's own padding before its bytes are
            // appended to the shared buffer.
            foreach (var chunk in new DirectoryInfo(file.FilePath).GetFiles().OrderBy(p => p.CreationTime))
            {
                using var input = chunk.OpenRead();
                using var crypto = new CryptoStream(input, aes.CreateDecryptor(), CryptoStreamMode.Read);
                crypto.CopyTo(output);
            }
            // A stored ContentType is used as is; only when it is null is a type derived from the
            // file name.
            return $"data:{file.ContentType ?? ContentTypeHelper.GetContentType(file.FileName)};base64,{Convert.ToBase64String(output.ToArray())}";
        }

        public List<FileData> GetFiles(Guid refGuid, DTable refType)
        {
            return db.Files.Where(f => f.RefGuid == refGuid && f.RefType == refType).OrderBy(f => f.CreatedDate).ToList();
        }

        public FileData GetFileById(Guid fileGuid)
        {
            return db.GetById<FileData>(fileGuid).FirstOrDefault();
        }

        /// <summary>The first chunk (no FileGuid) creates the file's row; every chunk is written encrypted as its own file.</summary>
        public FileChunkData UploadFile(FileChunkData model)
        {
            var file = model.FileGuid.HasValue ? GetFileById(model.FileGuid.Value) : null;
            if (file == null)
            {
                var fileGuid = Guid.NewGuid();
                file = db.Save(new FileData
                {
                    FileGuid = fileGuid, RefGuid = model.RefGuid, RefType = model.RefType, FileName = model.FileName, ContentType = model.ContentType,
                    FileSize = model.FileSize, FilePath = Path.GetFullPath(Path.Combine(setting.StoragePath, fileGuid.ToString())), CreatedDate = DateTime.UtcNow
                });
                Directory.CreateDirectory(file.FilePath);
            }
            // The index is padded to six digits (chunk 7 becomes 000007.chunk), and File.Create
            // truncates, so resending an index replaces that chunk; a null Data still writes one
            // padding block.
            using (var aes = GetAes())
            using (var output = System.IO.File.Create(Path.Combine(file.FilePath, $"{model.ChunkIndex:D6}.chunk")))
            using (var crypto = new CryptoStream(output, aes.CreateEncryptor(), CryptoStreamMode.Write))
            {
                crypto.Write(model.Data ?? Array.Empty<byte>());
            }
            // The caller needs FileGuid for its next chunk; Data is cleared so the returned model
            // does not echo the chunk bytes.
            model.FileGuid = file.FileGuid;
            model.Data = null;
            return model;
        }

        public void DeleteFile(Guid fileGuid)
        {
            // A missing row raises a NotFound error before anything is deleted, and the folder is
            // removed recursively only if it exists.
            var file = GetFileById(fileGuid) ?? throw new ExceptionEx("File not found.", System.Net.HttpStatusCode.NotFound);
            db.Delete<FileData>(fileGuid);
            if (Directory.Exists(file.FilePath)) { Directory.Delete(file.FilePath, true); }
        }
    }
}
