using System;

namespace CalvanexWeaver.MagicAttributes
{
    // CalvanexWeaver.Fody sets the string that a marked property's getter returns to the build's compile info.
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ReplaceWithCompileInfoAttribute : Attribute
    {
    }
}
