// Stand-in for iText 7 (not served): only the members TORLANIX's PDF exports call, written from those callers.
// The document is laid out and written with PdfSharpCore when the iText Document is disposed.

namespace iText.Kernel.Pdf
{
    public class PdfWriter : IDisposable
    {
        internal string Path { get; }

        /// <summary>
        /// iText's PdfWriter opens the output file when it is constructed; this one only records
        /// the path, and its Dispose does nothing.
        /// </summary>
        public PdfWriter(string filename) => Path = filename;

        public void Dispose() { }
    }

    public class PdfDocument : IDisposable
    {
        internal PdfWriter Writer { get; }

        public PdfDocument(PdfWriter writer) => Writer = writer;

        public void Dispose() { }
    }
}

namespace iText.Kernel.Geom
{
    public class PageSize
    {
        public static readonly PageSize A4 = new(595, 842);

        public float Width { get; }
        public float Height { get; }

        public PageSize(float width, float height) { Width = width; Height = height; }

        public PageSize Rotate() => new(Height, Width);
    }
}

namespace iText.IO.Font.Constants
{
    public static class StandardFonts
    {
        public const string HELVETICA_BOLD = "Helvetica-Bold";
        public const string HELVETICA_OBLIQUE = "Helvetica-Oblique";
    }
}

namespace iText.Kernel.Font
{
    using PdfSharpCore.Drawing;

    public class PdfFont
    {
        internal XFontStyle Style { get; }

        /// <summary>
        /// iText loads the named font program and fails on a name it does not know; here any name
        /// is accepted and only its style is kept, with Bold checked first, so a bold oblique name
        /// draws as plain bold.
        /// </summary>
        internal PdfFont(string name) =>
            Style = name.Contains("Bold") ? XFontStyle.Bold
                : name.Contains("Oblique") || name.Contains("Italic") ? XFontStyle.Italic
                : XFontStyle.Regular;
    }

    public static class PdfFontFactory
    {
        public static PdfFont CreateFont(string fontProgram) => new(fontProgram);
    }
}

namespace iText.Layout.Properties
{
    public enum TextAlignment { LEFT, CENTER, RIGHT }

    public class UnitValue
    {
        public float Value { get; }

        private UnitValue(float value) => Value = value;

        public static UnitValue[] CreatePercentArray(float[] values) =>
            values.Select(v => new UnitValue(100 * v / values.Sum())).ToArray();
    }
}

namespace iText.Layout.Element
{
    using iText.Kernel.Font;
    using iText.Layout.Properties;

    public interface IBlockElement { }

    public class Text
    {
        internal string Content { get; }
        internal PdfFont? Font { get; private set; }

        public Text(string text) => Content = text;

        public Text SetFont(PdfFont font) { Font = font; return this; }
    }

    public class Paragraph : IBlockElement
    {
        internal string Content { get; }
        internal PdfFont? Font { get; }
        internal float? FontSize { get; private set; }
        internal TextAlignment Alignment { get; private set; }
        internal float MarginBottom { get; private set; } = 4;

        public Paragraph(string text) => Content = text;

        public Paragraph(Text text) { Content = text.Content; Font = text.Font; }

        public Paragraph SetFontSize(float fontSize) { FontSize = fontSize; return this; }

        public Paragraph SetTextAlignment(TextAlignment alignment) { Alignment = alignment; return this; }

        public Paragraph SetMarginBottom(float value) { MarginBottom = value; return this; }
    }

    public class Cell
    {
        internal Paragraph Content { get; private set; } = new("");

        /// <summary>
        /// iText's Cell keeps every element added to it; here each Add replaces the previous
        /// paragraph, so only the last one is drawn.
        /// </summary>
        public Cell Add(Paragraph element) { Content = element; return this; }
    }

    public class Table : IBlockElement
    {
        internal float[] Widths { get; }
        internal List<Cell> HeaderCells { get; } = new();
        internal List<Cell> Cells { get; } = new();
        internal float? FontSize { get; private set; }

        public Table(UnitValue[] columnWidths) => Widths = columnWidths.Select(w => w.Value).ToArray();

        public Table(int numColumns) => Widths = Enumerable.Repeat(1f, numColumns).ToArray();

        public Table UseAllAvailableWidth() => this;

        public Table SetFontSize(float fontSize) { FontSize = fontSize; return this; }

        public Table AddHeaderCell(Cell headerCell) { HeaderCells.Add(headerCell); return this; }

        public Table AddHeaderCell(string content) => AddHeaderCell(new Cell().Add(new Paragraph(content)));

        public Table AddCell(Paragraph element) { Cells.Add(new Cell().Add(element)); return this; }

        public Table AddCell(string content) => AddCell(new Paragraph(content));
    }
}

namespace iText.Layout
{
    using iText.Kernel.Font;
    using iText.Kernel.Geom;
    using iText.Kernel.Pdf;
    using iText.Layout.Element;
    using iText.Layout.Properties;
    using PdfSharpCore.Drawing;
    using PdfSharpCore.Fonts;

    public class Document : IDisposable
    {
        private const double Leading = 1.35, Padding = 2;

        private readonly PdfDocument _pdf;
        private readonly PageSize _pageSize;
        private readonly List<IBlockElement> _elements = new();
        private float _top = 36, _right = 36, _bottom = 36, _left = 36;

        static Document() => GlobalFontSettings.FontResolver = new HelveticaFontResolver();

        public Document(PdfDocument pdfDoc, PageSize pageSize) { _pdf = pdfDoc; _pageSize = pageSize; }

        public void SetMargins(float topMargin, float rightMargin, float bottomMargin, float leftMargin)
        {
            _top = topMargin; _right = rightMargin; _bottom = bottomMargin; _left = leftMargin;
        }

        public Document Add(IBlockElement element) { _elements.Add(element); return this; }

        public void Dispose()
        {
            var output = new PdfSharpCore.Pdf.PdfDocument();
            XGraphics? gfx = null;
            double y = 0, width = _pageSize.Width - _left - _right;

            void NewPage()
            {
                gfx?.Dispose();
                var page = output.AddPage();
                page.Width = _pageSize.Width;
                page.Height = _pageSize.Height;
                gfx = XGraphics.FromPdfPage(page);
                y = _top;
            }

            bool Fits(double height) => y + height <= _pageSize.Height - _bottom;

            NewPage();
            foreach (var element in _elements)
            {
                if (element is Paragraph paragraph)
                {
                    double size = paragraph.FontSize ?? 12;
                    y += 4;
                    // iText wraps a line that is too wide onto further lines; here each piece
                    // between line breaks gets exactly one row of fixed height, and DrawText
                    // narrows the text to fit instead.
                    foreach (var line in paragraph.Content.Split('\n'))
                    {
                        if (!Fits(size * Leading)) NewPage();
                        DrawText(gfx!, line, paragraph.Font, size, paragraph.Alignment, new XRect(_left, y, width, size * Leading));
                        y += size * Leading;
                    }
                    y += paragraph.MarginBottom;
                }
                else if (element is Table table)
                {
                    // Every row has the same height, set by the table's font size, whereas iText
                    // grows each row to fit its tallest cell.
                    double total = table.Widths.Sum(), rowHeight = (table.FontSize ?? 12) * Leading + 2 * Padding;
                    var headerRows = table.HeaderCells.Chunk(table.Widths.Length).ToList();

                    void DrawRow(Cell[] row)
                    {
                        double x = _left;
                        for (int i = 0; i < row.Length; i++)
                        {
                            double w = width * table.Widths[i] / total;
                            var cell = row[i].Content;
                            gfx!.DrawRectangle(new XPen(XColors.Black, 0.5), x, y, w, rowHeight);
                            DrawText(gfx, cell.Content, cell.Font, cell.FontSize ?? table.FontSize ?? 12, cell.Alignment,
                                new XRect(x + Padding, y + Padding, w - 2 * Padding, rowHeight - 2 * Padding));
                            x += w;
                        }
                        y += rowHeight;
                    }

                    if (!Fits(rowHeight * (headerRows.Count + 1))) NewPage();
                    headerRows.ForEach(DrawRow);
                    foreach (var row in table.Cells.Chunk(table.Widths.Length))
                    {
                        if (!Fits(rowHeight)) { NewPage(); headerRows.ForEach(DrawRow); }
                        DrawRow(row);
                    }
                }
            }
            gfx!.Dispose();
            output.Save(_pdf.Writer.Path);
        }

        // Text wider than its box is shrunk to fit.
        private static void DrawText(XGraphics gfx, string text, PdfFont? font, double size, TextAlignment alignment, XRect box)
        {
            var style = font?.Style ?? XFontStyle.Regular;
            var xfont = new XFont("Helvetica", size, style);
            double measured = gfx.MeasureString(text, xfont).Width;
            if (measured > box.Width) xfont = new XFont("Helvetica", size * box.Width / measured, style);
            var format = alignment switch
            {
                TextAlignment.CENTER => XStringFormats.TopCenter,
                TextAlignment.RIGHT => XStringFormats.TopRight,
                _ => XStringFormats.TopLeft
            };
            gfx.DrawString(text, xfont, XBrushes.Black, box, format);
        }

        // Helvetica as Arial on Windows, Liberation Sans or DejaVu Sans on Linux.
        private sealed class HelveticaFontResolver : IFontResolver
        {
            private static readonly string FontDir = OperatingSystem.IsWindows()
                ? Environment.GetFolderPath(Environment.SpecialFolder.Fonts)
                : "/usr/share/fonts/truetype";

            private static readonly string[][] Faces =
            {
                new[] { "arial.ttf", "arialbd.ttf", "ariali.ttf" },
                new[] { "liberation/LiberationSans-Regular.ttf", "liberation/LiberationSans-Bold.ttf", "liberation/LiberationSans-Italic.ttf" },
                new[] { "dejavu/DejaVuSans.ttf", "dejavu/DejaVuSans-Bold.ttf", "dejavu/DejaVuSans-Oblique.ttf" },
            };

            public string DefaultFontName => "Helvetica";

            public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic) =>
                new("Helvetica" + (isBold ? 1 : isItalic ? 2 : 0));

            /// <summary>
            /// iText's standard Helvetica is built in and needs no font file; here a system
            /// TrueType file is read instead, and when none of the three font families is installed
            /// the lookup throws FileNotFoundException.
            /// </summary>
            public byte[] GetFont(string faceName)
            {
                int face = faceName[^1] - '0';
                var file = Faces.Select(f => Path.Combine(FontDir, f[face])).FirstOrDefault(File.Exists)
                    ?? throw new FileNotFoundException($"No Arial, Liberation Sans or DejaVu Sans font in {FontDir}");
                return File.ReadAllBytes(file);
            }
        }
    }
}
