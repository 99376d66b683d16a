// Namespaces that first-commit files import without using a type from them.
namespace Briretro.BLL.Constants { }
namespace Briretro.BLL.Extensions { }
namespace Briretro.BLL.Enums { }
namespace Briretro.ExternalLib.Graph.Interfaces { }
namespace Briretro.BLL.Objects.Admin.Server { }
namespace Briretro.BLL.Activities { }
namespace Briretro.BLL.Extensions.CSOM { }
namespace Briretro.BLL.Interfaces { }
namespace Briretro.BLL.JobTimer.Server { }
namespace Briretro.BLL.JobTimer.Server.Sandbox { }
