/*
 * Entity Framework migration settings for the plugin's database context, with no seed data.
 */
namespace Resto.Front.Api.SzamlazzInvocePlugin.Migrations
{
    using System.Data.Entity.Migrations;
    using DAL;

    internal sealed class Configuration : DbMigrationsConfiguration<PluginDbContext>
    {
        public Configuration()
        {
            // Schema changes need explicit migration classes, and the context key tags this
            // context's migration history rows.
            AutomaticMigrationsEnabled = false;
            ContextKey = "Resto.Front.Api.SzamlazzInvocePlugin.DAL.PluginDbContext";
        }

        protected override void Seed(PluginDbContext context)
        {
            // No seed data.
        }
    }
}
