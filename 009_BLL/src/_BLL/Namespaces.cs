// Namespaces that first-commit files import without using a type from them.
namespace Briretro.BLL.Constants { }
namespace Briretro.BLL.Extensions { }
namespace Briretro.BLL.Enums { }
namespace Briretro.ExternalLib.Graph.Interfaces { }
namespace Briretro.BLL.Objects.Admin.Server { }
