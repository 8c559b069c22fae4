/*
 * The plug-in's own page layout on the letterhead: kicker, title, facts, headings, tables, body
 * text and signature lines in page order, drawn through the host's PdfDocument and PdfRenderer with
 * the letterhead's lines on top of each page and its foot lines at the end.
 */
namespace NorreRo.Plugin.Booking;

/// <summary>Ein Beleg auf dem Briefkopf, Abschnitt für Abschnitt von oben nach unten.</summary>
internal sealed class PrintLayout
{
    private readonly BookingPrint.Letterhead lh;
    private readonly PdfDocument doc = new();

    /// <summary>Ein neuer Beleg; der Titel benennt das Dokument.</summary>
    public PrintLayout(BookingPrint.Letterhead lh, string title) => this.lh = lh;

    public void Kicker(string text) => doc.Text(text);
    public void Title(string text) => doc.Title(text);
    public void Heading(string text) => doc.Text("").Title(text);
    public void Body(string text) => doc.Text("").Text(text);

    /// <summary>Beschriftung und Wert, je eine Zeile.</summary>
    public void Facts(params (string Label, string Value)[] facts)
        => doc.Table([.. facts.Select(f => new PdfRow(null, [new PdfCell(f.Label), new PdfCell(f.Value)], [0.3, 0.7], false))]);

    /// <summary>Kopfzeile und Zeilen; die Breiten sind Anteile der Seite.</summary>
    public void Table(string[] headers, double[] widths, IReadOnlyList<string[]> rows)
        => doc.Table([new PdfRow(null, [.. headers.Select(h => new PdfCell(h))], widths, true),
            .. rows.Select(r => new PdfRow(null, [.. r.Select(c => new PdfCell(c))], widths, false))]);

    /// <summary>Je Beschriftung eine Linie zum Unterschreiben.</summary>
    public void Signatures(params string[] labels)
        => doc.Text("").Text("").Table([new PdfRow(null, [.. labels.Select(_ => new PdfCell("______________________________"))], null, false),
            new PdfRow(null, [.. labels.Select(l => new PdfCell(l))], null, false)]);

    public byte[] ToBytes()
    {
        if (lh.Foot.Count > 0) doc.Text("").Text(string.Join("\n", lh.Foot));
        return new PdfRenderer().SetHeader(lh.Head).Render(doc.Page(lh.Paper, lh.Margins));
    }
}
