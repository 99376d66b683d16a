using System.Threading.Tasks;

namespace BusinessApp.AppService.V2.DomainLogic.SiteTemplateActions
{
    /// <summary>
    /// Every argument is a string; the default site type is given by name, not id.
    /// </summary>
    public interface IInstanceCreator
    {
        /// <summary>
        /// Base method to register a new Instance. This creates the BusinessApp Site and sets the IsInstance flag on it.
        /// </summary>
        Task RegisterInstanceCreated(string url, string webTitle, string appName, string defaultSiteType, string appTemplatePath);
    }
}
