using Hostpanel.Sdk.Plugins.Accounting;
using Renrelia.Hostpanel.Plugins.QuickBooksOnline.Mapping;

namespace Renrelia.Hostpanel.Plugins.QuickBooksOnline.Sync;

#pragma warning disable CS1591

/// <summary>
/// Resolves HostPanel tax names to QuickBooks tax codes.
/// </summary>
public static class TaxCodes
{
    /// <summary>
    /// One tax code per document line, in line order. A line without taxes takes the
    /// currency's untaxed code.
    /// </summary>
    public static IReadOnlyList<string> Resolve(
        BillingDocument document,
        CurrencyMapping currency,
        IReadOnlyList<TaxMapping> taxMappings)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(currency);
        ArgumentNullException.ThrowIfNull(taxMappings);

        var codes = new List<string>();
        foreach (var line in document.Lines)
        {
            // The result keeps one entry per line, in line order, so index n always belongs to
            // line n.
            if (line.Taxes.Count == 0)
            {
                codes.Add(currency.UntaxedTaxCodeId);
                continue;
            }

            // Every tax has to resolve, not just the first: a line that mixes one
            // mapped tax with one that is not would otherwise look fully mapped and
            // file the untaxed base amount under the mapped tax's account. Two taxes
            // on one line mapping to one code still resolve to that one code.
            var lineCodes = new HashSet<string>(StringComparer.Ordinal);
            foreach (var tax in line.Taxes)
            {
                // The first mapping that matches wins, so the order of taxMappings decides between
                // overlapping mappings.
                var mapping = taxMappings.FirstOrDefault(
                    candidate => candidate.Matches(tax.Name, tax.Rate, tax.Jurisdiction))
                    ?? throw new MappingMissingException(
                        SyncErrors.TaxNotMapped(tax.Name, tax.Rate, tax.Jurisdiction));
                lineCodes.Add(mapping.TaxCodeId);
            }

            // A line carries a single tax code. Taxes on one line that map to different codes are
            // refused rather than having one code picked.
            if (lineCodes.Count != 1)
            {
                throw new MappingMissingException(SyncErrors.TaxCodesDiffer);
            }

            codes.Add(lineCodes.Single());
        }

        return codes;
    }
}
#pragma warning restore CS1591
