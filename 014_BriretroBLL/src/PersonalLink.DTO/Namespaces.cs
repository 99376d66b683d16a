// Namespaces that 014 files import without using a type from them.
namespace PersonalLink.DTO { }
