// Namespaces that files of the noticeboard import without using a type from them.
namespace Noticeboard.BLL.Extensions { }
namespace Noticeboard.BLL.Models { }
namespace Noticeboard.BLL.Managers { }
namespace Noticeboard.BLL.V3.Features.Factories { }
namespace Noticeboard.BLL.V3.Features.Helpers { }
namespace Noticeboard.BLL.V3.Features.Permissions { }
namespace Noticeboard.BLL.Helpers { }
