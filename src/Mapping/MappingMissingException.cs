namespace Renrelia.Hostpanel.Plugins.QuickBooksOnline.Mapping;

#pragma warning disable CS1591

/// <summary>
/// A document could not be recorded because an administrator has not completed a
/// mapping.
///
/// This is a failed attempt, not a permanent per-document result: the document will
/// record once the mapping is supplied, so it is raised as an exception.
/// </summary>
public sealed class MappingMissingException : Exception
{
    public MappingMissingException(string code)
        : base("A mapping the document needs is missing.")
    {
        // An empty code is refused, so every instance names what is missing.
        ArgumentException.ThrowIfNullOrEmpty(code);
        Code = code;
    }

    /// <summary>
    /// The code naming which mapping is missing.
    /// </summary>
    public string Code { get; }
}
#pragma warning restore CS1591
