/*
 * Registers SQL Server Compact 4.0 as the Entity Framework provider, supplying its provider
 * services, ADO.NET factory and default connection factory under one invariant name.
 */
namespace Resto.Front.Api.SzamlazzInvocePlugin.DAL
{
    using System.Data.Entity;
    using System.Data.Entity.Infrastructure;
    using System.Data.Entity.SqlServerCompact;
    using System.Data.SqlServerCe;

    internal class DBContextConfig : DbConfiguration
    {
        public DBContextConfig()
        {
            SetProviderServices("System.Data.SqlServerCe.4.0", SqlCeProviderServices.Instance);
            SetProviderFactory("System.Data.SqlServerCe.4.0", new SqlCeProviderFactory());
            SetDefaultConnectionFactory(new SqlCeConnectionFactory("System.Data.SqlServerCe.4.0"));
        }
    }
}
