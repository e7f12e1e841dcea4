/*
 * Tenant master data: companies, among them the master company that is the tenant, with their
 * addresses, divisions and marketing staff, yearly turnover and exposure, settings and currencies,
 * plus clients with contacts, brands with products, banks, vessels and stored files. Rows refer to
 * one another through Guid? keys such as CompanyGuid or ClientGuid instead of object references.
 * Every class derives from Entity and so carries the tenant's MasterCompanyGuid, except Country,
 * Currency and FileChunkData. Country and Currency are lists keyed by int ids, referenced through
 * CountryId and CurrencyId.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using LanneDor.MELTANIA.Common;

namespace LanneDor.MELTANIA.ViewModels
{
    public class Company : Entity
    {
        public Guid? CompanyGuid { get; set; }
        public string CompanyName { get; set; }
        /// <summary>A master company is a tenant; its code is the name the client signs in under.</summary>
        public bool? IsMaster { get; set; }
        /// <summary>
        /// TenantCode is free text here; nothing in this class enforces uniqueness across tenants.
        /// </summary>
        public string TenantCode { get; set; }
        /// <summary>Comma-separated Module names open to the tenant.</summary>
        public string Modules { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
        public string Website { get; set; }
        public string PAN { get; set; }
        public string GSTIN { get; set; }
        /// <summary>
        /// Per User's comment, a company requested at sign-up is stored with the same
        /// RegistrationGuid as the signing-up user, which links the two until approval.
        /// </summary>
        public Guid? RegistrationGuid { get; set; }
        public bool? IsActive { get; set; }
    }

    public class Address : Entity
    {
        public Guid? AddressGuid { get; set; }
        public Guid? CompanyGuid { get; set; }
        public AddressType AddressType { get; set; }
        public string AddressLine1 { get; set; }
        public string AddressLine2 { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string PostalCode { get; set; }
        /// <summary>
        /// Nullable, so an address can be saved without a country.
        /// </summary>
        public int? CountryId { get; set; }
    }

    /// <summary>
    /// A division belongs to a company through CompanyGuid, and marketing users belong to a
    /// division through CompanyDivisionGuid.
    /// </summary>
    public class CompanyDivision : Entity
    {
        public Guid? CompanyDivisionGuid { get; set; }
        public Guid? CompanyGuid { get; set; }
        public string DivisionName { get; set; }
    }

    public class MarketingUser : Entity
    {
        public Guid? MarketingUserGuid { get; set; }
        public Guid? CompanyDivisionGuid { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
    }

    public class CompanyTurnover : Entity
    {
        public Guid? CompanyTurnoverGuid { get; set; }
        public Guid? CompanyGuid { get; set; }
        /// <summary>
        /// Year is a required int, while currency and contract type are optional, so a turnover row
        /// need not name either.
        /// </summary>
        public int Year { get; set; }
        public int? CurrencyId { get; set; }
        public ContractType? ContractType { get; set; }
        public decimal Turnover { get; set; }
    }

    public class CompanyExposure : Entity
    {
        public Guid? CompanyExposureGuid { get; set; }
        public Guid? CompanyGuid { get; set; }
        public int Year { get; set; }
        /// <summary>
        /// Month is nullable, unlike Year, so an exposure row can be recorded without tying it to a
        /// single month.
        /// </summary>
        public int? Month { get; set; }
        public int? CurrencyId { get; set; }
        public ContractType? ContractType { get; set; }
        public decimal Exposure { get; set; }
    }

    /// <summary>
    /// CompanySetting has no CompanyGuid, so it is tied only to the tenant through the inherited
    /// MasterCompanyGuid.
    /// </summary>
    public class CompanySetting : Entity
    {
        public Guid? CompanySettingGuid { get; set; }
        public int? BaseCurrencyId { get; set; }
        public int? FinancialYearStartMonth { get; set; }
        public int? MaxUsers { get; set; }
        public string Settings { get; set; }
    }

    public class CompanyCurrency : Entity
    {
        public Guid? CompanyCurrencyGuid { get; set; }
        public Guid? CompanyGuid { get; set; }
        /// <summary>
        /// Unlike most currency references here, CurrencyId is a non-nullable int, so a
        /// company-currency row always names a currency; a missing value reads as 0.
        /// </summary>
        public int CurrencyId { get; set; }
    }

    public class Country
    {
        public int CountryId { get; set; }
        public string CountryName { get; set; }
        public string CountryCode { get; set; }
    }

    public class Currency
    {
        public int CurrencyId { get; set; }
        public string CurrencyCode { get; set; }
        public string CurrencyName { get; set; }
        /// <summary>The company a list entry is saved for (admin/savecompanycurrency).</summary>
        [NotMapped] public Guid? CompanyGuid { get; set; }
    }

    public class Client : Entity
    {
        public Guid? ClientGuid { get; set; }
        public Guid? CompanyGuid { get; set; }
        public ClientType ClientType { get; set; }
        public string ClientName { get; set; }
        public int? CountryId { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
        public int? CreditDays { get; set; }
    }

    public class Contact : Entity
    {
        public Guid? ContactGuid { get; set; }
        public Guid? ClientGuid { get; set; }
        public string Name { get; set; }
        public string Designation { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
    }

    public class Brand : Entity
    {
        public Guid? BrandGuid { get; set; }
        public Guid? CompanyGuid { get; set; }
        public string BrandName { get; set; }
    }

    public class Product : Entity
    {
        public Guid? ProductGuid { get; set; }
        public Guid? CompanyGuid { get; set; }
        public Guid? BrandGuid { get; set; }
        public string ProductName { get; set; }
        public string HSNCode { get; set; }
    }

    public class Bank : Entity
    {
        public Guid? BankGuid { get; set; }
        public Guid? CompanyGuid { get; set; }
        public string BankName { get; set; }
        public string Branch { get; set; }
        public string AccountNo { get; set; }
        public string SwiftCode { get; set; }
        /// <summary>The bank's limits, in the base currency, for forward contracts and borrowings.</summary>
        public decimal? ForwardLimit { get; set; }
        public decimal? BorrowingLimit { get; set; }
    }

    public class Vessel : Entity
    {
        public Guid? VesselGuid { get; set; }
        public Guid? CompanyGuid { get; set; }
        public string VesselName { get; set; }
        public string IMONumber { get; set; }
    }

    public class FileData : Entity
    {
        /// <summary>
        /// The Key attribute marks FileGuid as the primary key explicitly.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Key] public Guid? FileGuid { get; set; }
        public Guid? RefGuid { get; set; }
        /// <summary>
        /// RefGuid together with RefType, a DTable value, identifies the row the file is attached
        /// to.
        /// </summary>
        public DTable RefType { get; set; }
        public string FileName { get; set; }
        public string ContentType { get; set; }
        /// <summary>
        /// A long, so sizes beyond 2 GB fit.
        /// </summary>
        public long FileSize { get; set; }
        /// <summary>The folder under StoragePath that holds the file's encrypted chunks.</summary>
        public string FilePath { get; set; }
        public DateTime? CreatedDate { get; set; }
    }

    /// <summary>
    /// One chunk of a file in transit, with the file's details repeated alongside each chunk. It is
    /// not an Entity, so it has no MasterCompanyGuid, and ChunkIndex gives the chunk's position.
    /// </summary>
    public class FileChunkData
    {
        public Guid? FileGuid { get; set; }
        public Guid? RefGuid { get; set; }
        public DTable RefType { get; set; }
        public string FileName { get; set; }
        public string ContentType { get; set; }
        public long FileSize { get; set; }
        public int ChunkIndex { get; set; }
        public byte[] Data { get; set; }
    }
}
