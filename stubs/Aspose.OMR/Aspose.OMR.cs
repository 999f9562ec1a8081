// Stand-in for Aspose.OMR (a paid library that is not served), written from its callers in TORLANIX:
// only the members the program calls. It reads the bubbles of a sheet image against a template file of
// its own plain-text format (see src/template/*.omr). The licence is never accepted.
using System.Globalization;
using System.Text.Json;
using Aspose.OMR.Model;
using Aspose.OMR.Recognition.Enums;
using SkiaSharp;

namespace Aspose.OMR
{
    public class License
    {
        /// <summary>
        /// The real License.SetLicense applies a valid licence read from the stream; this one
        /// ignores the stream and throws InvalidOperationException on every call, even when the
        /// stream holds a valid file.
        /// </summary>
        public void SetLicense(Stream stream) => throw new InvalidOperationException("No Aspose.OMR licence is available for this stand-in.");
    }
}

namespace Aspose.OMR.Recognition.Enums
{
    public enum FormValidationLogic { All }
}

namespace Aspose.OMR.Model
{
    public class RecognitionResult
    {
        private readonly string _json;
        public RecognitionResult(string json) => _json = json;
        public string GetJson() => _json;
    }
}

namespace Aspose.OMR.Api
{
    public class OmrEngine
    {
        public TemplateProcessor GetTemplateProcessor(string templatePath, FormValidationLogic logic) => new TemplateProcessor(templatePath);
    }

    public class TemplateProcessor
    {
        private const string MultipleMarks = "ERROR: Multiple marks per symbol";
        private readonly SheetTemplate _template;

        internal TemplateProcessor(string templatePath) => _template = SheetTemplate.Load(templatePath);

        public RecognitionResult Recognize(string imagePath, int recognitionThreshold)
        {
            var page = PageImage.Load(imagePath);
            var (map, scale) = page.MapFor(_template);
            var results = new List<object>();
            foreach (var element in _template.Elements)
            {
                var columns = new List<string>();
                for (int c = 0; c < element.Columns; c++)
                {
                    var marked = new List<string>();
                    for (int k = 0; k < element.Labels.Length; k++)
                    {
                        var (x, y) = element.Bubble(c, k);
                        if (page.DarkShare(map(x, y), _template.Radius * 0.8 * scale) * 100 >= recognitionThreshold)
                            marked.Add(element.Labels[k].ToString());
                    }
                    columns.Add(element.IsAnswer ? string.Join(",", marked) : marked.Count switch { 0 => " ", 1 => marked[0], _ => MultipleMarks });
                }
                string value = columns.Contains(MultipleMarks) ? MultipleMarks : string.Concat(columns);
                results.Add(new { ElementName = element.Name, Value = value });
            }
            return new RecognitionResult(JsonSerializer.Serialize(new { RecognitionResults = results }));
        }
    }

    internal sealed record SheetElement(bool IsAnswer, double X, double Y, double Dx, double Dy, int Columns, double ColumnStep, string Labels, string Name)
    {
        public (double X, double Y) Bubble(int column, int label) => (X + column * ColumnStep + label * Dx, Y + label * Dy);
    }

    internal sealed class SheetTemplate
    {
        public double Width = 2480, Height = 3508, AnchorInset = 120, AnchorSize = 100, Radius = 25;
        public List<SheetElement> Elements { get; } = new();

        public static SheetTemplate Load(string path)
        {
            var t = new SheetTemplate();
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith('#')) continue;
                var p = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
                double N(int i) => double.Parse(p[i], CultureInfo.InvariantCulture);
                switch (p[0])
                {
                    case "page": t.Width = N(1); t.Height = N(2); break;
                    case "anchors": t.AnchorInset = N(1); t.AnchorSize = N(2); break;
                    case "radius": t.Radius = N(1); break;
                    case "answer":
                    case "field":
                        t.Elements.Add(new SheetElement(p[0] == "answer", N(1), N(2), N(3), N(4), (int)N(5), N(6), p[7], string.Join(' ', p.Skip(8))));
                        break;
                    case "answers":
                        for (int q = 0; q < N(2); q++)
                            t.Elements.Add(new SheetElement(true, N(3), N(4) + q * N(7), N(5), N(6), 1, 0, p[8], $"{string.Join(' ', p.Skip(9))} {(int)N(1) + q}"));
                        break;
                    default: throw new FormatException($"Unknown template line in {path}: {line}");
                }
            }
            return t;
        }
    }

    internal sealed class PageImage
    {
        private readonly byte[] _gray;
        private readonly int _w, _h;

        private PageImage(byte[] gray, int w, int h) { _gray = gray; _w = w; _h = h; }

        private bool Dark(int x, int y) => x >= 0 && y >= 0 && x < _w && y < _h && _gray[y * _w + x] < 128;

        /// <summary>Loads the image as brightness = the lightest channel, so coloured (dropout) print reads as paper.</summary>
        public static PageImage Load(string path)
        {
            using var codec = SKCodec.Create(path) ?? throw new InvalidDataException("Cannot read image: " + path);
            var info = new SKImageInfo(codec.Info.Width, codec.Info.Height, SKColorType.Rgba8888, SKAlphaType.Unpremul);
            using var bitmap = SKBitmap.Decode(codec, info) ?? throw new InvalidDataException("Cannot decode image: " + path);
            var px = bitmap.GetPixelSpan();
            var gray = new byte[info.Width * info.Height];
            for (int i = 0; i < gray.Length; i++)
            {
                int v = Math.Max(px[4 * i], Math.Max(px[4 * i + 1], px[4 * i + 2]));
                gray[i] = (byte)(255 - px[4 * i + 3] * (255 - v) / 255);
            }
            return new PageImage(gray, info.Width, info.Height);
        }

        public double DarkShare((double X, double Y) c, double r)
        {
            int dark = 0, all = 0;
            for (int y = (int)(c.Y - r); y <= (int)(c.Y + r); y++)
                for (int x = (int)(c.X - r); x <= (int)(c.X + r); x++)
                {
                    if ((x - c.X) * (x - c.X) + (y - c.Y) * (y - c.Y) > r * r) continue;
                    all++;
                    if (Dark(x, y)) dark++;
                }
            return all == 0 ? 0 : (double)dark / all;
        }

        /// <summary>
        /// Finds the four corner anchors and maps the template's anchor frame onto them (bilinear);
        /// without them the whole image is taken as the page.
        /// </summary>
        public (Func<double, double, (double X, double Y)> Map, double Scale) MapFor(SheetTemplate t)
        {
            double i = t.AnchorInset, fw = t.Width - 2 * i, fh = t.Height - 2 * i;
            var a = FindAnchors(t.AnchorSize * _w / t.Width);
            if (a != null)
            {
                var (tl, tr, br, bl) = (a[0], a[1], a[2], a[3]);
                double aw = (tr.X - tl.X + br.X - bl.X) / 2, ah = (bl.Y - tl.Y + br.Y - tr.Y) / 2;
                if (aw > 0 && ah > 0 && Math.Abs(aw / ah / (fw / fh) - 1) < 0.2)
                    return ((x, y) =>
                    {
                        double u = (x - i) / fw, v = (y - i) / fh;
                        return ((1 - u) * (1 - v) * tl.X + u * (1 - v) * tr.X + u * v * br.X + (1 - u) * v * bl.X,
                                (1 - u) * (1 - v) * tl.Y + u * (1 - v) * tr.Y + u * v * br.Y + (1 - u) * v * bl.Y);
                    }, aw / fw);
            }
            return ((x, y) => (x * _w / t.Width, y * _h / t.Height), _w / t.Width);
        }

        /// <summary>In each corner quarter, the largest solid square-ish dark blob; returns TL, TR, BR, BL centres or null.</summary>
        private (double X, double Y)[]? FindAnchors(double expectedSide)
        {
            int cell = Math.Max(1, _w / 620), cw = _w / cell, ch = _h / cell;
            var dark = new bool[cw * ch];
            for (int y = 0; y < ch; y++)
                for (int x = 0; x < cw; x++)
                {
                    int sum = 0;
                    for (int dy = 0; dy < cell; dy++)
                        for (int dx = 0; dx < cell; dx++)
                            sum += _gray[(y * cell + dy) * _w + x * cell + dx];
                    dark[y * cw + x] = sum < 128 * cell * cell;
                }

            var found = new (double X, double Y)[4];
            int rw = cw / 4, rh = ch / 4;
            int[][] regions = { new[] { 0, 0 }, new[] { cw - rw, 0 }, new[] { cw - rw, ch - rh }, new[] { 0, ch - rh } };
            var seen = new bool[cw * ch];
            for (int q = 0; q < 4; q++)
            {
                int x0 = regions[q][0], y0 = regions[q][1];
                double best = 0;
                for (int y = y0; y < y0 + rh; y++)
                    for (int x = x0; x < x0 + rw; x++)
                    {
                        if (!dark[y * cw + x] || seen[y * cw + x]) continue;
                        // flood fill one blob, kept inside this corner region
                        var stack = new Stack<int>();
                        stack.Push(y * cw + x);
                        seen[y * cw + x] = true;
                        int n = 0, minX = x, maxX = x, minY = y, maxY = y;
                        double sx = 0, sy = 0;
                        while (stack.Count > 0)
                        {
                            int p = stack.Pop(), px = p % cw, py = p / cw;
                            n++; sx += px; sy += py;
                            minX = Math.Min(minX, px); maxX = Math.Max(maxX, px); minY = Math.Min(minY, py); maxY = Math.Max(maxY, py);
                            foreach (var (nx, ny) in new[] { (px + 1, py), (px - 1, py), (px, py + 1), (px, py - 1) })
                            {
                                if (nx < x0 || ny < y0 || nx >= x0 + rw || ny >= y0 + rh) continue;
                                int np = ny * cw + nx;
                                if (dark[np] && !seen[np]) { seen[np] = true; stack.Push(np); }
                            }
                        }
                        double bw = (maxX - minX + 1) * cell, bh = (maxY - minY + 1) * cell;
                        bool square = Math.Max(bw, bh) / Math.Min(bw, bh) <= 1.5 && n * cell * cell >= 0.6 * bw * bh;
                        bool sized = Math.Min(bw, bh) >= 0.3 * expectedSide && Math.Max(bw, bh) <= 3 * expectedSide;
                        if (square && sized && n > best)
                        {
                            best = n;
                            found[q] = ((sx / n + 0.5) * cell, (sy / n + 0.5) * cell);
                        }
                    }
                if (best == 0) return null;
            }
            return found;
        }
    }
}
