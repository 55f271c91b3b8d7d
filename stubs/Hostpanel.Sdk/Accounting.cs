// Stand-in for the panel's plugin SDK (Hostpanel.Sdk): the billing documents the panel reports to an
// accounting plug-in, with only the members the plug-in reads.
using Hostpanel.Sdk.Plugins.Enums;

namespace Hostpanel.Sdk.Plugins.Accounting;

/// <summary>A plug-in that follows the panel's billing documents.</summary>
public interface IAccountingSyncPlugin
{
    /// <summary>Called for each change to a billing document; an exception makes the panel replay it.</summary>
    Task OnBillingDocumentEventAsync(BillingDocumentEvent billingEvent, CancellationToken ct);
}

/// <summary>One change to a billing document, carrying the document as it now stands.</summary>
public sealed record BillingDocumentEvent(BillingDocument Document);

/// <summary>A billing document of the panel, such as a client invoice.</summary>
public sealed record BillingDocument
{
    /// <summary>What kind of document this is.</summary>
    public BillingDocumentKind Kind { get; init; }

    /// <summary>The panel's id of the document.</summary>
    public int DocumentId { get; init; }

    /// <summary>Raised by the panel on every change to the document.</summary>
    public long Version { get; init; }

    /// <summary>The document's number as the client sees it.</summary>
    public string? Number { get; init; }

    /// <summary>Where the document stands.</summary>
    public BillingDocumentStatus Status { get; init; }

    /// <summary>The ISO currency code.</summary>
    public string Currency { get; init; } = "";

    /// <summary>The total billed.</summary>
    public decimal Total { get; init; }

    /// <summary>Whether line amounts include their taxes.</summary>
    public bool TaxInclusive { get; init; }

    /// <summary>When the document was issued.</summary>
    public DateTimeOffset IssuedAt { get; init; }

    /// <summary>When it falls due, if it does.</summary>
    public DateTimeOffset? DueAt { get; init; }

    /// <summary>The client billed.</summary>
    public BillingParty Client { get; init; } = new();

    /// <summary>The lines, in order.</summary>
    public IReadOnlyList<BillingLine> Lines { get; init; } = [];

    /// <summary>The payments received against it.</summary>
    public IReadOnlyList<BillingPayment> Payments { get; init; } = [];

    /// <summary>The refunds made from it.</summary>
    public IReadOnlyList<BillingRefund> Refunds { get; init; } = [];
}

/// <summary>The client a document bills.</summary>
public sealed record BillingParty
{
    /// <summary>The panel's client id.</summary>
    public int ClientId { get; init; }

    /// <summary>The client's name.</summary>
    public string DisplayName { get; init; } = "";

    /// <summary>The client's company, if any.</summary>
    public string? CompanyName { get; init; }

    /// <summary>The client's e-mail address, if any.</summary>
    public string? Email { get; init; }

    /// <summary>The billing address, if any.</summary>
    public BillingAddress? Address { get; init; }
}

/// <summary>A postal address.</summary>
public sealed record BillingAddress(
    string? Line1, string? Line2, string? City, string? Region, string? PostalCode, string? CountryCode);

/// <summary>One line of a document.</summary>
public sealed record BillingLine
{
    /// <summary>What the line is for.</summary>
    public string Description { get; init; } = "";

    /// <summary>How many.</summary>
    public decimal Quantity { get; init; }

    /// <summary>The price of one.</summary>
    public decimal UnitPrice { get; init; }

    /// <summary>The discount, in percent.</summary>
    public decimal DiscountPercent { get; init; }

    /// <summary>The line's amount after discount.</summary>
    public decimal NetAmount { get; init; }

    /// <summary>The taxes charged on the line.</summary>
    public IReadOnlyList<BillingTax> Taxes { get; init; } = [];
}

/// <summary>One tax on a line.</summary>
public sealed record BillingTax(string Name, decimal Rate, string? Jurisdiction);

/// <summary>A payment received, or the reversal of one.</summary>
public sealed record BillingPayment(int PaymentId, decimal Amount, DateTimeOffset ReceivedAt, bool IsReversal = false);

/// <summary>Money given back to the client.</summary>
public sealed record BillingRefund(int RefundId, decimal Amount, DateTimeOffset RefundedAt);
