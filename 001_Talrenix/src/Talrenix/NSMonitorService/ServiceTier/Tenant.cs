/*
 * A value type holding one tenant's settings, either as reported by the tenant cmdlet or as read
 * from the tenant XML. Most fields are text copied as-is; four are booleans. Because it is a
 * struct, copies share only the Companies list reference, so a company added through any copy is
 * seen by all of them.
 */
namespace Talrenix.NSMonitorService.ServiceTier
{
    public struct Tenant
    {
        public string ServerInstance { get; set; }
        public string DatabaseName { get; set; }
        public string DatabaseServer { get; set; }
        public string DatabaseUserName { get; set; }
        public string State { get; set; }
        public string DetailedState { get; set; }
        public string DeletionState { get; set; }
        public bool IsInExclusiveAccessMode { get; set; }
        public string TenantDataVersion { get; set; }
        public string Id { get; set; }
        public string AlternateId { get; set; }
        public bool AllowAppDatabaseWrite { get; set; }
        public bool NasServicesEnabled { get; set; }
        public bool RunNasWithAdminRights { get; set; }
        public string EncryptionProvider { get; set; }
        public string AzureKeyVaultSettings { get; set; }
        public string DefaultCompany { get; set; }
        public string DefaultTimeZone { get; set; }
        public string ExchangeAuthenticationMetadataLocation { get; set; }
        public string AadTenantId { get; set; }
        public string DisplayName { get; set; }
        public string UrlName { get; set; }
        public string EnvironmentType { get; set; }

        /// <summary>
        /// The struct does not initialize this. The cmdlet and SQL paths set it to an empty list,
        /// while the single default tenant leaves it null.
        /// </summary>
        public List<string> Companies { get; set; }
    }
}
