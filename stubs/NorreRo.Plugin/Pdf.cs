/*
 * Stand-in for the NorreRo CMS's PDF renderer (the CMS is not available; a renderer is not rebuilt):
 * PdfDocument collects titles, text lines and table rows, and PdfRenderer writes them as a plain
 * PDF 1.4 in the standard Helvetica fonts (WinAnsi text, uncompressed), page after page, with the
 * header lines on top of each page. A cell's text wraps onto further lines of its row.
 */
using System.Globalization;
using System.Text;

namespace NorreRo.Plugin;

public sealed class PdfCell(string text) { public string Text { get; } = text; }

public sealed class PdfRow(string? caption, PdfCell[] cells, double[]? columnWeights, bool isHeader)
{
    public string? Caption { get; } = caption;
    public PdfCell[] Cells { get; } = cells;
    public double[]? Weights { get; } = columnWeights;
    public bool IsHeader { get; } = isHeader;
}

public sealed class PdfDocument
{
    internal List<(string Kind, string Text, PdfRow[] Rows)> Items { get; } = [];
    internal double MarginMm { get; private set; } = 20;

    public PdfDocument Title(string text) { Items.Add(("title", text, [])); return this; }
    public PdfDocument Text(string text) { Items.Add(("text", text, [])); return this; }
    public PdfDocument Table(PdfRow[] rows) { Items.Add(("table", "", rows)); return this; }
    /// <summary>The paper (A4 only here) and the margins in millimetres.</summary>
    public PdfDocument Page(string paper, double margins) { MarginMm = margins; return this; }
}

public sealed class PdfRenderer
{
    private IReadOnlyList<string> header = [];

    public PdfRenderer SetHeader(IReadOnlyList<string> lines) { header = lines; return this; }

    public byte[] Render(PdfDocument doc)
    {
        const double W = 595, H = 842;
        var m = doc.MarginMm * 72 / 25.4;
        var pages = new List<StringBuilder>();
        StringBuilder page = null!;
        var y = 0.0;
        void Put(double x, double size, bool bold, string text) => page.Append($"BT /{(bold ? "F2" : "F1")} {N(size)} Tf {N(x)} {N(y)} Td ({Esc(text)}) Tj ET\n");
        void NewPage()
        {
            pages.Add(page = new StringBuilder());
            y = H - m;
            foreach (var h in header) { Put(W - m - h.Length * 4.4, 8, false, h); y -= 11; }
            y -= header.Count > 0 ? 10 : 0;
        }
        void Line(double height) { if (y - height < m) NewPage(); y -= height; }
        // Words fill a line while they fit the width; a longer word is cut into pieces.
        List<string> Wrap(string s, double width, double size)
        {
            var max = Math.Max(1, (int)(width / (size * 0.5)));
            var lines = new List<string> { "" };
            foreach (var piece in s.Split(' ').SelectMany(w => w.Chunk(max).Select(c => new string(c)).DefaultIfEmpty("")))
                if (lines[^1].Length == 0) lines[^1] = piece;
                else if (lines[^1].Length + 1 + piece.Length <= max) lines[^1] += " " + piece;
                else lines.Add(piece);
            return lines;
        }
        NewPage();
        foreach (var (kind, text, rows) in doc.Items)
        {
            if (kind == "title") { Line(24); Put(m, 16, true, text); continue; }
            foreach (var l in kind == "text" ? text.Split('\n') : [])
                foreach (var part in l.Chunk(Math.Max(10, (int)((W - 2 * m) / 5))).Select(c => new string(c)).DefaultIfEmpty(""))
                { Line(14); Put(m, 10, false, part); }
            double[]? weights = null;
            foreach (var row in rows)
            {
                weights = row.Weights ?? weights;
                if (row.Caption is { } c) { Line(14); Put(m, 10, false, c); }
                if (row.Cells.Length == 0) continue;
                var w = weights is { } ws && ws.Length == row.Cells.Length ? ws : Enumerable.Repeat(1.0, row.Cells.Length).ToArray();
                var widths = w.Select(x => (W - 2 * m) * x / w.Sum()).ToArray();
                var cells = row.Cells.Select((c, i) => Wrap(c.Text.Replace('\n', ' '), widths[i] - 6, 9.5)).ToList();
                // The row is as high as its longest cell.
                for (var l = 0; l < cells.Max(c => c.Count); l++)
                {
                    Line(l == 0 ? 14 : 11.5);
                    var x = m;
                    for (var i = 0; i < cells.Count; i++)
                    {
                        if (l < cells[i].Count) Put(x, 9.5, row.IsHeader, cells[i][l]);
                        x += widths[i];
                    }
                }
            }
        }
        // Objects: 1 catalog, 2 pages, 3 and 4 fonts, then a page and its content stream for each page.
        var objects = new List<string>
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            $"<< /Type /Pages /Kids [{string.Join(" ", pages.Select((_, i) => $"{5 + 2 * i} 0 R"))}] /Count {pages.Count} >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding /WinAnsiEncoding >>",
        };
        foreach (var (p, i) in pages.Select((p, i) => (p, i)))
        {
            objects.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {N(W)} {N(H)}] /Resources << /Font << /F1 3 0 R /F2 4 0 R >> >> /Contents {6 + 2 * i} 0 R >>");
            objects.Add($"<< /Length {Latin(p.ToString()).Length} >>\nstream\n{p}endstream");
        }
        var pdf = new MemoryStream();
        var offsets = new List<long>();
        void Write(string s) { var b = Latin(s); pdf.Write(b); }
        Write("%PDF-1.4\n");
        foreach (var (o, i) in objects.Select((o, i) => (o, i))) { offsets.Add(pdf.Length); Write($"{i + 1} 0 obj\n{o}\nendobj\n"); }
        var xref = pdf.Length;
        Write($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n" + string.Concat(offsets.Select(o => $"{o:0000000000} 00000 n \n")));
        Write($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return pdf.ToArray();
    }

    private static string N(double d) => d.ToString("0.##", CultureInfo.InvariantCulture);

    private static string Esc(string s) => s.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");

    /// <summary>Text in the WinAnsi code page: Latin-1, the typographic marks it has, "?" for the rest.</summary>
    private static byte[] Latin(string s) => s.Select(c => c switch
    {
        '€' => (byte)0x80, '„' => (byte)0x84, '…' => (byte)0x85, '‘' => (byte)0x91, '’' => (byte)0x92, '“' => (byte)0x93,
        '”' => (byte)0x94, '•' => (byte)0x95, '–' => (byte)0x96, '—' => (byte)0x97, '−' => (byte)'-', '→' => (byte)'>',
        < (char)256 => (byte)c,
        _ => (byte)'?',
    }).ToArray();
}
