// Stand-in for Revit's API (Autodesk.Revit.DB export): not Autodesk's code. PDF, IFC and DWG exports write a
// plain-text listing of what was exported (views, element ids, categories, names) at folder/name plus the
// format's extension (not doubled); ExportImage writes a small real PNG of the view's plan lines at FilePath.
using System.IO.Compression;
using System.Text;
using RX = Autodesk.Revit.Exceptions;

namespace Autodesk.Revit.DB;

public class PDFExportOptions
{
    public string FileName { get; set; }
    public bool Combine { get; set; }
}

public class IFCExportOptions { }
public class DWGExportOptions { }

public enum FitDirectionType { Horizontal, Vertical }
public enum ImageFileType { BMP, JPEGLossless, JPEGMedium, JPEGSmallest, PNG, TARGA, TIFF }
public enum ImageResolution { DPI_72, DPI_150, DPI_300, DPI_600 }
public enum ZoomFitType { FitToPage, Zoom }
public enum ExportRange { VisibleRegionOfCurrentView, CurrentView, SetOfViews }

public class ImageExportOptions
{
    private IList<ElementId> _views = new List<ElementId>();
    public string FilePath { get; set; } = "";
    public FitDirectionType FitDirection { get; set; }
    public ImageFileType HLRandWFViewsFileType { get; set; } = ImageFileType.PNG;
    public ImageFileType ShadowViewsFileType { get; set; } = ImageFileType.PNG;
    public ImageResolution ImageResolution { get; set; } = ImageResolution.DPI_72;
    public ZoomFitType ZoomType { get; set; }
    public int PixelSize { get; set; } = 512;
    public ExportRange ExportRange { get; set; }
    public void SetViewsAndSheets(IList<ElementId> viewsAndSheets) => _views = viewsAndSheets.ToList();
    public IList<ElementId> GetViewsAndSheets() => _views.ToList();
}

public partial class Document
{
    // Combine: one file, folder/FileName.pdf (the title when FileName is empty); otherwise one per view.
    public bool Export(string folder, IList<ElementId> viewIds, PDFExportOptions options)
    {
        var views = ExportViews(viewIds, folder, options);
        var stem = string.IsNullOrEmpty(options.FileName) ? Title : options.FileName;
        if (options.Combine) WriteListing(Path.Combine(folder, WithExtension(stem, ".pdf")), "PDF", views);
        else foreach (var v in views) WriteListing(Path.Combine(folder, WithExtension($"{Path.GetFileNameWithoutExtension(stem)} - {v.Name}", ".pdf")), "PDF", new List<View> { v });
        return true;
    }

    // Lists every model element.
    public bool Export(string folder, string name, IFCExportOptions options)
    {
        ExportViews(null, folder, options);
        var sb = Header("IFC");
        foreach (var e in All.Where(e => !(e is ElementType) && !e.ViewSpecific && e.Category?.CategoryType == CategoryType.Model)) ListLine(sb, e);
        File.WriteAllText(Path.Combine(folder, WithExtension(name, ".ifc")), sb.ToString());
        return true;
    }

    public bool Export(string folder, string name, ICollection<ElementId> views, DWGExportOptions options)
    {
        WriteListing(Path.Combine(folder, WithExtension(name, ".dwg")), "DWG", ExportViews(views, folder, options));
        return true;
    }

    // A PNG at exactly FilePath (".png" added only without an extension) of the first view set, else the active view.
    public void ExportImage(ImageExportOptions options)
    {
        if (string.IsNullOrEmpty(options?.FilePath)) throw new RX.ArgumentException("FilePath must not be empty.");
        var path = Path.HasExtension(options.FilePath) ? options.FilePath : options.FilePath + ".png";
        ExportViews(null, Path.GetDirectoryName(Path.GetFullPath(path)), options);
        var view = options.GetViewsAndSheets().Select(GetElement).OfType<View>().FirstOrDefault() ?? ActiveView;
        int w = Math.Max(16, Math.Min(options.PixelSize, 640)), h = w * 3 / 4;
        var rgb = Enumerable.Repeat((byte)255, w * h * 3).ToArray();
        var lines = view == null || view.IsTemplate ? new List<IList<XYZ>>() : new FilteredElementCollector(this, view.Id).SelectMany(e => e.Polylines()).ToList();
        var pts = lines.SelectMany(p => p).DefaultIfEmpty(XYZ.Zero).ToList();
        double x0 = pts.Min(p => p.X), y0 = pts.Min(p => p.Y), s = Math.Min((w - 16) / Math.Max(1e-6, pts.Max(p => p.X) - x0), (h - 16) / Math.Max(1e-6, pts.Max(p => p.Y) - y0));
        (int, int) Px(XYZ p) => ((int)(8 + (p.X - x0) * s), (int)(h - 8 - (p.Y - y0) * s));
        foreach (var poly in lines) for (int i = 1; i < poly.Count; i++) DrawLine(rgb, w, h, Px(poly[i - 1]), Px(poly[i]));
        File.WriteAllBytes(path, EncodePng(w, h, rgb));
    }

    // Checks the options, the folder (must exist) and, unless ids is null, the views (non-template views).
    private List<View> ExportViews(ICollection<ElementId> ids, string folder, object options)
    {
        if (options == null) throw new RX.ArgumentNullException("options");
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) throw new RX.ArgumentException($"The folder '{folder}' does not exist.");
        if (ids != null && ids.Count == 0) throw new RX.ArgumentException("No views to export.");
        return ids?.Select(id => GetElement(id) is View v && !v.IsTemplate ? v : throw new RX.ArgumentException($"{id} is not the id of an exportable view.")).ToList();
    }

    private static string WithExtension(string name, string ext) => name.EndsWith(ext, StringComparison.OrdinalIgnoreCase) ? name : name + ext;

    private StringBuilder Header(string format) =>
        new StringBuilder($"{format} export (stand-in for Revit's exporter: a plain-text listing)\nDocument: {Title}\n");

    private static void ListLine(StringBuilder sb, Element e) => sb.Append($"  {e.Id}\t{e.Category?.Name ?? "Unknown"}\t{e.Name}\n");

    private void WriteListing(string path, string format, List<View> views)
    {
        var sb = Header(format);
        foreach (var v in views)
        {
            sb.Append($"View {v.Id}: {v.Name} ({v.ViewType})\n");
            foreach (var e in new FilteredElementCollector(this, v.Id)) ListLine(sb, e);
        }
        File.WriteAllText(path, sb.ToString());
    }

    private static void DrawLine(byte[] rgb, int w, int h, (int x, int y) a, (int x, int y) b)
    {
        var (x0, y0, x1, y1) = (a.x, a.y, b.x, b.y);
        int dx = Math.Abs(x1 - x0), dy = -Math.Abs(y1 - y0), sx = x0 < x1 ? 1 : -1, sy = y0 < y1 ? 1 : -1, err = dx + dy;
        while (true)
        {
            if (x0 >= 0 && x0 < w && y0 >= 0 && y0 < h) Array.Clear(rgb, (y0 * w + x0) * 3, 3); // black
            if (x0 == x1 && y0 == y1) return;
            int e2 = 2 * err;
            if (e2 >= dy) { err += dy; x0 += sx; }
            if (e2 <= dx) { err += dx; y0 += sy; }
        }
    }

    // 8-bit RGB PNG: signature, IHDR, one zlib IDAT, IEND.
    private static byte[] EncodePng(int w, int h, byte[] rgb)
    {
        var raw = new byte[(w * 3 + 1) * h];
        for (int y = 0; y < h; y++) Array.Copy(rgb, y * w * 3, raw, y * (w * 3 + 1) + 1, w * 3);
        var z = new MemoryStream();
        z.WriteByte(0x78); z.WriteByte(0x01);
        using (var d = new DeflateStream(z, CompressionMode.Compress, true)) d.Write(raw, 0, raw.Length);
        uint a = 1, b = 0;
        foreach (var x in raw) { a = (a + x) % 65521; b = (b + a) % 65521; }
        z.Write(BigEndian((b << 16) | a), 0, 4);
        var png = new MemoryStream();
        png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
        Chunk(png, "IHDR", BigEndian((uint)w).Concat(BigEndian((uint)h)).Concat(new byte[] { 8, 2, 0, 0, 0 }).ToArray());
        Chunk(png, "IDAT", z.ToArray());
        Chunk(png, "IEND", new byte[0]);
        return png.ToArray();
    }

    private static byte[] BigEndian(uint v) => new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };

    private static void Chunk(Stream s, string type, byte[] data)
    {
        var body = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
        uint crc = 0xFFFFFFFF;
        foreach (var x in body)
        {
            crc ^= x;
            for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
        }
        s.Write(BigEndian((uint)data.Length), 0, 4);
        s.Write(body, 0, body.Length);
        s.Write(BigEndian(~crc), 0, 4);
    }
}
