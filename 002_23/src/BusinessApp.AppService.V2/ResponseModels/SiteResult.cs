namespace BusinessApp.AppService.V2.ResponseModels
{
    // The answer of ISiteGet (no implementation: nothing calls it).
    public class SiteResult
    {
    }
}
