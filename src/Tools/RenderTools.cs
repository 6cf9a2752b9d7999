/*
 * Registers one tool that captures the active Revit view as a PNG in the temp directory and hands
 * it to a remote render service. The capture runs synchronously on the Revit thread. The upload
 * and status polling then run on a background task, so the handler returns as soon as the capture
 * file exists. The finished image reaches the rest of the program only through the
 * OnRenderComplete callback, and the temp PNG is deleted when the background task ends, whether it
 * succeeded or not.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using DorteRa.Revit.Core;
using DorteRa.Revit.Http;

namespace DorteRa.Revit.Tools
{
    public static class RenderTools
    {
        /// <summary>Receives the job id and image URL of each finished render.</summary>
        public static Action<string, string> OnRenderComplete;

        /// <summary>
        /// Each call to the handler performs one capture and starts one independent background
        /// render job.
        /// </summary>
        public static void Register(ToolRegistry reg)
        {
            // ── render_current_view ───────────────────────────────────
            reg.Register(new ToolDef
            {
                Name        = "render_current_view",
                Description = "Render the current Revit viewport as a styled/photorealistic image using AI.",
                InputSchema = JObject.Parse(@"{
                    ""type"": ""object"",
                    ""properties"": {
                        ""preset"": {""type"": ""string"", ""description"": ""Render preset: photoreal, clay, watercolor, interior_warm, exterior_modern (default: photoreal)""},
                        ""prompt"":  {""type"": ""string"", ""description"": ""Additional style instructions""},
                        ""strength"": {""type"": ""number"", ""description"": ""AI influence strength 0-1 (default 0.7)""},
                        ""format"":  {""type"": ""string"", ""description"": ""Output format: png or jpg (default: png)""}
                    },
                    ""required"": []
                }"),
                Handler     = (input) =>
                {
                    var preset   = input.Value<string>("preset") ?? "photoreal";
                    var prompt   = input.Value<string>("prompt") ?? "";
                    // All four are posted with the image below.
                    var strength = input.Value<double?>("strength") ?? 0.7;
                    var format   = input.Value<string>("format") ?? "png";

                    // Export current viewport to temp file
                    string imagePath = null;
                    // imagePath is assigned inside the Revit-thread callback. It is read only
                    // after RunOnRevitThread has returned its result to exportResult.
                    var exportResult = RevitDispatcher.RunOnRevitThread(uiApp =>
                    {
                        var doc  = uiApp.ActiveUIDocument.Document;
                        var view = doc.ActiveView;
                        var tmp  = Path.GetTempPath();
                        // The tick count gives each capture its own file name, so repeated renders
                        // don't overwrite each other's PNG.
                        var name = "dortera_capture_" + DateTime.Now.Ticks;
                        imagePath = Path.Combine(tmp, name + ".png");

                        using (var tx = new Transaction(doc, "DorteRa: Capture View"))
                        {
                            tx.Start();
                            var opts = new ImageExportOptions
                            {
                                FilePath = imagePath,
                                FitDirection = FitDirectionType.Horizontal,
                                HLRandWFViewsFileType = ImageFileType.PNG,
                                ShadowViewsFileType = ImageFileType.PNG,
                                ImageResolution = ImageResolution.DPI_150,
                                ZoomType = ZoomFitType.FitToPage,
                                PixelSize = 1920,
                            };
                            // Only the active view is exported, scaled to fit horizontally at a
                            // 1920-pixel width.
                            opts.SetViewsAndSheets(new List<ElementId> { view.Id });
                            doc.ExportImage(opts);
                            tx.Commit();
                        }
                        return ToolResult.Ok("", "Viewport captured");
                    });

                    // The capture counts as failed unless the Revit step succeeded and a file
                    // exists at exactly the requested path.
                    if (!exportResult.Success || !File.Exists(imagePath))
                        return ToolResult.Fail("Failed to capture viewport");

                    // Async: submit render job and poll
                    Task.Run(async () =>
                    {
                        try
                        {
                            // Settings are loaded once per job, and the same URL and token are
                            // reused for every status request.
                            var settings = LocalStorage.LoadSettings();
                            var headers  = new System.Collections.Generic.Dictionary<string, string>();
                            // Without an access token the request is still sent, just with no
                            // Authorization header.
                            if (!string.IsNullOrEmpty(settings.AccessToken))
                                headers["Authorization"] = "Bearer " + settings.AccessToken;

                            var res = await DorteRaHttp.PostMultipartAsync(
                                settings.RenderUrl + "/render/start",
                                imagePath, "image",
                                headers,
                                new Dictionary<string, string>
                                {
                                    ["preset"] = preset, ["prompt"] = prompt, ["format"] = format,
                                    ["strength"] = strength.ToString(System.Globalization.CultureInfo.InvariantCulture),
                                });

                            // If the start request fails, the task ends silently and only the
                            // temp-file cleanup runs.
                            if (!res.Ok) return;
                            var data  = JObject.Parse(res.Body);
                            var jobId = data.Value<string>("job_id") ?? "";

                            // Poll for up to 45 seconds
                            var deadline = DateTime.UtcNow.AddSeconds(45);
                            // Polls about once a second for at most 45 seconds. A "complete" or
                            // "error" status ends the loop early; "complete" hands the image URL
                            // on to OnRenderComplete.
                            while (DateTime.UtcNow < deadline)
                            {
                                // Each status request is preceded by a one-second wait, so the
                                // first check happens about a second after the job starts.
                                await Task.Delay(1000);
                                var statusRes = await DorteRaHttp.GetAsync(
                                    settings.RenderUrl + "/render/status?job=" + jobId, headers);

                                if (statusRes.Ok)
                                {
                                    var sd = JObject.Parse(statusRes.Body);
                                    var st = sd.Value<string>("status") ?? "";
                                    if (st == "complete")
                                    {
                                        OnRenderComplete?.Invoke(jobId, sd.Value<string>("image_url") ?? "");
                                        break;
                                    }
                                    if (st == "error") break;
                                }
                            }
                        }
                        catch { }
                        finally { try { File.Delete(imagePath); } catch {} }
                    });

                    // This reply only confirms that the job was queued; it carries no job id or
                    // image.
                    return ToolResult.Ok("", "Render job started — preview will appear when complete");
                },
            });
        }
    }
}
