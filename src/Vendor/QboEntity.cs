namespace Renrelia.Hostpanel.Plugins.QuickBooksOnline.Vendor;

/// <summary>One QuickBooks Online entity: the resource path and its SQL-like query name.</summary>
public sealed class QboEntity
{
    /// <summary>
    /// The constructor is private, so the four static instances are the only entities and no
    /// resource path comes from free text.
    /// </summary>
    private QboEntity(string path, string name)
    {
        Path = path;
        Name = name;
    }

    /// <summary>The lower-case resource path, e.g. <c>customer</c>.</summary>
    public string Path { get; }

    /// <summary>The SQL-like entity name, e.g. <c>Customer</c>.</summary>
    public string Name { get; }

    /// <summary>The customer profile entity.</summary>
    public static readonly QboEntity Customer = new("customer", "Customer");

    /// <summary>The invoice entity.</summary>
    public static readonly QboEntity Invoice = new("invoice", "Invoice");

    /// <summary>The accounting payment entity.</summary>
    public static readonly QboEntity Payment = new("payment", "Payment");

    /// <summary>The refund receipt entity.</summary>
    public static readonly QboEntity RefundReceipt = new("refundreceipt", "RefundReceipt");
}
