// Stand-in for the networking library's marker attributes: they only mark what they are put on.
using System;

namespace TNet
{
/// <summary>
/// Tells an obfuscator to leave the marked item's name alone.
/// </summary>

[AttributeUsage(AttributeTargets.All, AllowMultiple = false, Inherited = false)]
public class DoNotObfuscateAttribute : Attribute { }

/// <summary>
/// Marks a member that the library's reflection passes over.
/// </summary>

[AttributeUsage(AttributeTargets.All, AllowMultiple = false)]
public class IgnoredByTNet : Attribute { }
}
