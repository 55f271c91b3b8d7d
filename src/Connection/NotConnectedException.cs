namespace Renrelia.Hostpanel.Plugins.QuickBooksOnline.Connection;

/// <summary>Thrown when a QuickBooks call is made before any company has been linked.</summary>
public sealed class NotConnectedException : Exception
{
    /// <summary>
    /// The message is fixed and carries no realm id or token details.
    /// </summary>
    public NotConnectedException()
        : base("QuickBooks Online is not connected.")
    {
    }
}
