namespace Renrelia.Hostpanel.Plugins.QuickBooksOnline.Settings;

/// <summary>Which QuickBooks Online books the plug-in writes to.</summary>
public enum QuickBooksEnvironment
{
    /// <summary>Intuit's test companies.</summary>
    Sandbox,

    /// <summary>Live books.</summary>
    Production,
}
