// Stand-in for the panel's plugin SDK (Hostpanel.Sdk): the marker for members that hold secrets.
namespace Hostpanel.Sdk.Plugins.Diagnostics;

/// <summary>Marks a property whose value is a secret and must not be logged or printed.</summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class SecretMemberAttribute : Attribute
{
}
