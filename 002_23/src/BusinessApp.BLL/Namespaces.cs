// Namespaces that BusinessApp files import without using a type from them.
namespace BusinessApp.BLL.RequestScope { }
namespace BusinessApp.BLL.DomainServices { }
namespace BusinessApp.BLL.Objects.UnifiedSitesList { }
namespace BusinessApp.BLL.Managers.TemplateInstall { }
namespace Noticeboard.BLL.Managers { }
namespace Noticeboard.BLL.Objects { }
