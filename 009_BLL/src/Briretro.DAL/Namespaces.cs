// Namespaces of the data layer that first-commit files import without using a type from them.
namespace Briretro.DAL.EF.InterfaceEntities { }
namespace Briretro.DAL.EF.Translations { }
namespace Briretro.DAL.EF.Entities { }
namespace Briretro.DAL.EF.Interfaces { }
namespace Briretro.DAL.Rest { }
