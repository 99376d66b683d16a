using System;

namespace Briretro.BLL.Attributes
{
    // Marks an action that the global ValidateTokenAttribute lets through without a signed-in user (timer job calls).
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class DisableValidateTokenCheckAttribute : Attribute
    {
    }
}
