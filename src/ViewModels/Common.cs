/*
 * Shared shapes: the Error body sent on failure, with lower-case property names, hosting settings,
 * the paging request and response of a data table, a key/value pair, and the abstract Entity base
 * that gives each tenant row its MasterCompanyGuid.
 */
using System;
using System.Collections.Generic;

namespace LanneDor.MELTANIA.ViewModels
{
    public class Error
    {
        public string message { get; set; }
        public int code { get; set; }
        public string detail { get; set; }
    }

    public class HostingOption
    {
        public bool IsService { get; set; }
        public int HttpPort { get; set; }
        public bool UseSsl { get; set; }
        public int HttpsPort { get; set; }
        public string PathToCertificate { get; set; }
        public string CertificatePassword { get; set; }
    }

    public class DataTableRequest
    {
        public int Draw { get; set; }
        public int Start { get; set; }
        public int Length { get; set; }
        public List<string> Params { get; set; }
    }

    public class DataTableResponse<T>
    {
        public int Draw { get; set; }
        public int RecordsTotal { get; set; }
        public int RecordsFiltered { get; set; }
        /// <summary>
        /// Data holds one page of rows, while RecordsTotal and RecordsFiltered hold counts, so the
        /// counts can be larger than Data.
        /// </summary>
        public List<T> Data { get; set; }
    }

    public class KeyValue
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }

    /// <summary>The base of every stored row that belongs to a tenant (a master company).</summary>
    public abstract class Entity
    {
        public Guid? MasterCompanyGuid { get; set; }
    }
}
