// Stand-in for Revit's API (Autodesk.Revit.DB export): not Autodesk's code. PDF, IFC and DWG exports write a
// plain-text listing of what was exported (views, element ids, categories, names) at folder/name plus the
// format's extension (not doubled); ExportImage writes a small real PNG of the view's plan lines at FilePath.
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
        // Width is PixelSize held between 16 and 640, and height is always three quarters of the
        // width, so a PixelSize of 2000 gives a 640 by 480 image; Revit does not cap PixelSize at
        // 640, applies it along FitDirection (which this stub ignores) and takes the other side
        // from the view's extent.
        int w = Math.Max(16, Math.Min(options.PixelSize, 640)), h = w * 3 / 4;
        var lines = view == null || view.IsTemplate ? new List<IList<XYZ>>() : new FilteredElementCollector(this, view.Id).SelectMany(e => e.Polylines()).ToList();
        var pts = lines.SelectMany(p => p).DefaultIfEmpty(XYZ.Zero).ToList();
        double x0 = pts.Min(p => p.X), y0 = pts.Min(p => p.Y), s = Math.Min((w - 16) / Math.Max(1e-6, pts.Max(p => p.X) - x0), (h - 16) / Math.Max(1e-6, pts.Max(p => p.Y) - y0));
        System.Drawing.PointF Px(XYZ p) => new System.Drawing.PointF((float)(8 + (p.X - x0) * s), (float)(h - 8 - (p.Y - y0) * s));
        using var image = new System.Drawing.Bitmap(w, h);
        using (var g = System.Drawing.Graphics.FromImage(image))
        {
            g.Clear(System.Drawing.Color.White);
            foreach (var poly in lines.Where(p => p.Count > 1)) g.DrawLines(System.Drawing.Pens.Black, poly.Select(Px).ToArray());
        }
        // The image is always saved as PNG, whatever HLRandWFViewsFileType or ShadowViewsFileType
        // hold; Revit writes the file type those options choose.
        image.Save(path, System.Drawing.Imaging.ImageFormat.Png);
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
}
