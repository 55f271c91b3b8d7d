/*
 * Builds the JSON bodies sent to QuickBooks Online for customers, invoices, payments, refund
 * receipts and voids, from the panel's billing types. The public builders share private helpers:
 * Ref wraps an id as {"value": ...}, Date gives the UTC calendar day, Cap strips control
 * characters and truncates, and ItemLine shapes every sales line. The two fingerprint methods hash
 * the same fields their bodies are built from through RequestIds.Hash, and RequestIds takes such a
 * fingerprint for its update and revision ids. The invoice builders and InvoiceFingerprint read
 * taxCodes by line position, so the list needs an entry for each document line.
 */
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using Hostpanel.Sdk.Plugins.Accounting;
using Renrelia.Hostpanel.Plugins.QuickBooksOnline.Mapping;

namespace Renrelia.Hostpanel.Plugins.QuickBooksOnline.Sync;

/// <summary>
/// The bodies of the customers, invoices, payments and refund receipts the plugin posts or voids.
/// </summary>
/// <remarks>
/// A sparse update still posts the whole name and billing address. "Line" is different:
/// it is a collection, and a sparse update replaces a collection wholesale.
/// </remarks>
public static class QboDocuments
{
    /// <summary>The prefix of every invoice number the plugin writes.</summary>
    public const string InvoiceNumberPrefix = "HP-";

    /// <summary>Refund receipts carry their own range.</summary>
    public const string RefundNumberPrefix = "HPR-";

    /// <summary>
    /// Covers the whole result of DisplayName, the id suffix included, not only the client's name.
    /// </summary>
    private const int MaxDisplayNameLength = 100;

    /// <summary>
    /// These limits are applied through Cap in AddContact.
    /// </summary>
    private const int MaxCompanyNameLength = 50;
    private const int MaxEmailLength = 100;
    private const int MaxAddressLength = 255;
    private const int MaxPostalCodeLength = 31;

    /// <summary>
    /// Caps the Description of each sales line, refund lines included.
    /// </summary>
    private const int MaxDescriptionLength = 4000;

    /// <summary>
    /// Date applies this to the UTC instant, so only the calendar day is sent.
    /// </summary>
    private const string DateFormat = "yyyy-MM-dd";
    /// <summary>
    /// Used both as the DetailType value and as the property name that holds the detail object.
    /// </summary>
    private const string SalesItemLine = "SalesItemLineDetail";

    /// <summary>
    /// The name a client is filed under: the client's own name, trimmed to fit, followed by its id.
    /// </summary>
    public static string DisplayName(BillingParty client)
    {
        ArgumentNullException.ThrowIfNull(client);

        // For client 42 this gives " (HP-42)", eight characters.
        var suffix = string.Create(CultureInfo.InvariantCulture, $" (HP-{client.ClientId})");
        // Unlike Cap, this drops newlines as well, because every control character is removed.
        var name = new string(client.DisplayName.Where(character => !char.IsControl(character)).ToArray()).Trim();
        // With an eight-character suffix the name keeps at most 92 characters, so a 120-character
        // name is cut to 92.
        if (name.Length + suffix.Length > MaxDisplayNameLength)
        {
            // TrimEnd keeps a trailing space from sitting before the suffix, so the result can end
            // up shorter than 100.
            name = name[..(MaxDisplayNameLength - suffix.Length)].TrimEnd();
        }

        return name + suffix;
    }

    /// <summary>
    /// Hashes the raw, uncapped fields joined by newlines; a null address or field joins as an
    /// empty string.
    /// </summary>
    public static string CustomerFingerprint(string displayName, BillingParty client)
    {
        ArgumentNullException.ThrowIfNull(client);

        var address = client.Address;
        return RequestIds.Hash(string.Join('\n',
            displayName, client.CompanyName, client.Email,
            address?.Line1, address?.Line2, address?.City, address?.Region, address?.PostalCode, address?.CountryCode));
    }

    /// <summary>
    /// Company and email are left out when empty, and the currency is upper-cased.
    /// </summary>
    public static JsonObject NewCustomer(string displayName, BillingParty client, string currency)
    {
        ArgumentNullException.ThrowIfNull(client);
        ArgumentException.ThrowIfNullOrEmpty(currency);

        var body = new JsonObject { ["DisplayName"] = displayName };
        AddContact(body, client, forUpdate: false);
        body["CurrencyRef"] = Ref(currency.ToUpperInvariant());
        return body;
    }

    /// <summary>
    /// Carries no CurrencyRef; with forUpdate set, an empty company or email is still written,
    /// which blanks it.
    /// </summary>
    public static JsonObject CustomerUpdate(string id, string syncToken, string displayName, BillingParty client)
    {
        ArgumentNullException.ThrowIfNull(client);

        var body = new JsonObject { ["Id"] = id, ["SyncToken"] = syncToken, ["sparse"] = true, ["DisplayName"] = displayName };
        AddContact(body, client, forUpdate: true);
        return body;
    }

    /// <summary>
    /// DueDate and GlobalTaxCalculation are added only when the document sets them.
    /// </summary>
    public static JsonObject NewInvoice(
        string customerId, BillingDocument document, CurrencyMapping mapping, IReadOnlyList<string> taxCodes)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(mapping);
        ArgumentNullException.ThrowIfNull(taxCodes);

        var body = new JsonObject
        {
            ["CustomerRef"] = Ref(customerId),
            ["DocNumber"] = InvoiceNumber(document.DocumentId),
            ["TxnDate"] = Date(document.IssuedAt),
            ["CurrencyRef"] = Ref(mapping.Currency),
            ["Line"] = Lines(document, mapping, taxCodes),
        };
        AddDueDate(body, document);
        AddTaxMode(body, document);
        return body;
    }

    /// <summary>
    /// Leaves out DocNumber, CustomerRef and CurrencyRef, and always resends every line.
    /// </summary>
    public static JsonObject InvoiceUpdate(
        string id, string syncToken, BillingDocument document, CurrencyMapping mapping, IReadOnlyList<string> taxCodes)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(mapping);
        ArgumentNullException.ThrowIfNull(taxCodes);

        var body = new JsonObject
        {
            ["Id"] = id,
            ["SyncToken"] = syncToken,
            ["sparse"] = true,
            ["TxnDate"] = Date(document.IssuedAt),
            ["Line"] = Lines(document, mapping, taxCodes),
        };
        AddDueDate(body, document);
        AddTaxMode(body, document);
        return body;
    }

    /// <summary>
    /// One header row of date, due date, currency and 'i' or 'x' joined by '|', then one
    /// newline-led row per line ending in its tax code.
    /// </summary>
    public static string InvoiceFingerprint(BillingDocument document, IReadOnlyList<string> taxCodes)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(taxCodes);

        var builder = new StringBuilder()
            .Append(Date(document.IssuedAt)).Append('|')
            .Append(document.DueAt is { } due ? Date(due) : string.Empty).Append('|')
            .Append(document.Currency).Append('|')
            .Append(document.TaxInclusive ? 'i' : 'x');
        // The loop is bounded by document.Lines, while taxCodes is read at the same index.
        for (var number = 0; number < document.Lines.Count; number++)
        {
            var line = document.Lines[number];
            builder.Append('\n')
                .Append(line.Description).Append('|')
                .Append(line.Quantity.ToString(CultureInfo.InvariantCulture)).Append('|')
                .Append(line.UnitPrice.ToString(CultureInfo.InvariantCulture)).Append('|')
                .Append(line.DiscountPercent.ToString(CultureInfo.InvariantCulture)).Append('|')
                .Append(line.NetAmount.ToString(CultureInfo.InvariantCulture)).Append('|')
                .Append(taxCodes[number]);
        }

        return RequestIds.Hash(builder.ToString());
    }

    /// <summary>
    /// The body holds only Id and SyncToken.
    /// </summary>
    public static JsonObject Void(string id, string syncToken) =>
        new() { ["Id"] = id, ["SyncToken"] = syncToken };

    /// <summary>
    /// Books one Line that applies the full payment amount to a single invoice, with PaymentRefNum
    /// set to the panel number, such as "HP-1234".
    /// </summary>
    public static JsonObject Payment(
        string customerId, string qboInvoiceId, BillingDocument document, BillingPayment payment, CurrencyMapping mapping)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(payment);
        ArgumentNullException.ThrowIfNull(mapping);

        return new JsonObject
        {
            ["CustomerRef"] = Ref(customerId),
            ["TotalAmt"] = payment.Amount,
            ["TxnDate"] = Date(payment.ReceivedAt),
            ["CurrencyRef"] = Ref(mapping.Currency),
            ["DepositToAccountRef"] = Ref(mapping.DepositAccountId),
            ["PaymentRefNum"] = InvoiceNumber(document.DocumentId),
            ["Line"] = new JsonArray(new JsonObject
            {
                ["Amount"] = payment.Amount,
                ["LinkedTxn"] = new JsonArray(new JsonObject { ["TxnId"] = qboInvoiceId, ["TxnType"] = "Invoice" }),
            }),
        };
    }

    /// <summary>
    /// Refund 7 gets DocNumber "HPR-7", with one line of quantity 1 and unit price equal to the
    /// refund amount.
    /// </summary>
    public static JsonObject Refund(
        string customerId, BillingDocument document, BillingRefund refund, CurrencyMapping mapping)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(refund);
        ArgumentNullException.ThrowIfNull(mapping);

        // Uses the mapping's untaxed tax code; when that is null, ItemLine leaves out TaxCodeRef.
        return new JsonObject
        {
            ["CustomerRef"] = Ref(customerId),
            ["DocNumber"] = RefundNumberPrefix + refund.RefundId.ToString(CultureInfo.InvariantCulture),
            ["TxnDate"] = Date(refund.RefundedAt),
            ["CurrencyRef"] = Ref(mapping.Currency),
            ["DepositToAccountRef"] = Ref(mapping.DepositAccountId),
            ["Line"] = new JsonArray(ItemLine(
                refund.Amount, "Refund of panel invoice " + InvoiceNumber(document.DocumentId),
                quantity: 1m, unitPrice: refund.Amount, discountPercent: 0m, mapping, mapping.UntaxedTaxCodeId)),
        };
    }

    /// <summary>HP-{id}.</summary>
    public static string InvoiceNumber(int invoiceId) =>
        InvoiceNumberPrefix + invoiceId.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Line i of the document takes taxCodes[i].
    /// </summary>
    private static JsonArray Lines(
        BillingDocument document, CurrencyMapping mapping, IReadOnlyList<string> taxCodes)
    {
        var lines = new JsonArray();
        for (var number = 0; number < document.Lines.Count; number++)
        {
            var line = document.Lines[number];
            lines.Add(ItemLine(
                line.NetAmount, line.Description, line.Quantity, line.UnitPrice, line.DiscountPercent, mapping, taxCodes[number]));
        }

        return lines;
    }

    /// <summary>
    /// Amount is taken as given and not worked out from quantity, price or discount.
    /// </summary>
    private static JsonObject ItemLine(
        decimal amount, string description, decimal quantity, decimal unitPrice, decimal discountPercent,
        CurrencyMapping mapping, string? taxCodeId)
    {
        var detail = new JsonObject { ["ItemRef"] = Ref(mapping.IncomeItemId), ["Qty"] = quantity, ["UnitPrice"] = unitPrice };
        // A zero discount adds no DiscountRate.
        if (discountPercent > 0)
        {
            detail["DiscountRate"] = discountPercent;
        }

        // A null tax code leaves TaxCodeRef out.
        if (taxCodeId is not null)
        {
            detail["TaxCodeRef"] = Ref(taxCodeId);
        }

        return new JsonObject
        {
            ["Amount"] = amount,
            ["Description"] = Cap(description, MaxDescriptionLength),
            ["DetailType"] = SalesItemLine,
            [SalesItemLine] = detail,
        };
    }

    private static void AddDueDate(JsonObject body, BillingDocument document)
    {
        if (document.DueAt is { } due)
        {
            body["DueDate"] = Date(due);
        }
    }

    private static void AddTaxMode(JsonObject body, BillingDocument document)
    {
        if (document.TaxInclusive)
        {
            body["GlobalTaxCalculation"] = "TaxInclusive";
        }
    }

    /// <summary>
    /// When forUpdate is false, empty company and email are omitted; when true they are written as
    /// empty strings.
    /// </summary>
    private static void AddContact(JsonObject body, BillingParty client, bool forUpdate)
    {
        var company = Cap(client.CompanyName, MaxCompanyNameLength);
        if (company.Length > 0 || forUpdate)
        {
            body["CompanyName"] = company;
        }

        var email = Cap(client.Email, MaxEmailLength);
        if (email.Length > 0 || forUpdate)
        {
            body["PrimaryEmailAddr"] = new JsonObject { ["Address"] = email };
        }

        // No BillAddr is written when the address is null or when every one of its fields is
        // empty.
        if (client.Address is { } address)
        {
            var line = new JsonObject();
            Set(line, "Line1", Cap(address.Line1, MaxAddressLength));
            Set(line, "Line2", Cap(address.Line2, MaxAddressLength));
            Set(line, "City", Cap(address.City, MaxAddressLength));
            Set(line, "CountrySubDivisionCode", Cap(address.Region, MaxAddressLength));
            Set(line, "PostalCode", Cap(address.PostalCode, MaxPostalCodeLength));
            Set(line, "Country", Cap(address.CountryCode, MaxAddressLength));
            if (line.Count > 0)
            {
                body["BillAddr"] = line;
            }
        }
    }

    /// <summary>
    /// Empty values are skipped so the address holds only filled fields.
    /// </summary>
    private static void Set(JsonObject target, string name, string value)
    {
        if (value.Length > 0)
        {
            target[name] = value;
        }
    }

    /// <summary>
    /// Null, empty or whitespace-only text yields an empty string, which callers treat as absent.
    /// </summary>
    private static string Cap(string? text, int maxLength)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        // Keeps newlines but drops every other control character, then trims.
        var clean = new string(text.Where(character => !char.IsControl(character) || character == '\n').ToArray()).Trim();
        // Truncation is followed by TrimEnd, so the result can be shorter than maxLength.
        return clean.Length <= maxLength ? clean : clean[..maxLength].TrimEnd();
    }

    private static JsonObject Ref(string value) => new() { ["value"] = value };

    /// <summary>
    /// Converting to UTC first can move the day: 05:00 at +10:00 falls on the previous UTC day.
    /// </summary>
    private static string Date(DateTimeOffset value) => value.UtcDateTime.ToString(DateFormat, CultureInfo.InvariantCulture);
}
