/*
 * Set as a Json.NET ContractResolver so every serialized member name is lower-cased.
 */
using Newtonsoft.Json.Serialization;

namespace Briretro.BLL.Objects.ContractResolvers
{
    // JSON property names in lower case.
    public class LowercaseContractResolver : DefaultContractResolver
    {
        protected override string ResolvePropertyName(string propertyName)
        {
            // Invariant culture gives the same result on any server, e.g. "DisplayName" becomes
            // "displayname".
            return propertyName.ToLowerInvariant();
        }
    }
}
