// Stand-in for Microsoft SQL Server's EF6 registration (System.Data.SqlClient provider) over SQLite, see stubs/SqlServer/README.md
using System.Data.Entity;

namespace Meldevia.SqlServerStandIn
{
    /// <summary>
    /// Code-based EF6 configuration registering the provider "Meldevia.SqlServerStandIn" (factory + services).
    /// Point EF at it: DbConfiguration.SetConfiguration(new StandInDbConfiguration()) before the first context, or
    /// &lt;entityFramework codeConfigurationType="Meldevia.SqlServerStandIn.StandInDbConfiguration, Meldevia.SqlServerStandIn"&gt;.
    /// </summary>
    public class StandInDbConfiguration : DbConfiguration
    {
        public StandInDbConfiguration()
        {
            SetProviderFactory(StandInProviderServices.InvariantName, StandInFactory.Instance);
            SetProviderServices(StandInProviderServices.InvariantName, StandInProviderServices.Instance);
        }
    }
}
