/*
 * Persists user settings as one indented JSON file in a .dortera folder under the user's profile,
 * and passes them to and from JavaScript code as JSON strings. LoadSettings and SaveSettings map
 * each Settings property to a fixed JSON key, and both swallow every exception, so a missing,
 * unreadable or malformed file reads back as defaults and a failed write is silent. The two JSON
 * helpers work through those methods, exposing and merging only a subset of the keys.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DorteRa.Revit.Core
{
    /// <summary>
    /// These initial values are the defaults for a fresh install; LoadSettings repeats them as
    /// fallbacks for absent keys, so a changed default must be changed in both places.
    /// </summary>
    public class Settings
    {
        public string Provider { get; set; } = "openai";
        public string Model { get; set; } = "gpt-5-mini";
        public string AnthropicApiKey { get; set; } = "";
        public string OpenaiApiKey { get; set; } = "";
        public string DevApiKey { get; set; } = "";
        public string ProxyUrl { get; set; } = "https://service.example/v1/chat";
        public string RenderUrl { get; set; } = "https://render.example";
        public string StorageUrl { get; set; } = "https://your-project.supabase.co/storage/v1/object/public";
        public string AccessToken { get; set; } = "";
        public string UserEmail { get; set; } = "";
        public bool DarkMode { get; set; } = false;
    }

    public static class LocalStorage
    {
        private static string GetBaseDir()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                ".dortera");
        }

        private static void EnsureDir(string path)
        {
            // Called before each write so the first save can create the folder.
            if (!Directory.Exists(path))
                Directory.CreateDirectory(path);
        }

        public static Settings LoadSettings()
        {
            try
            {
                var path = Path.Combine(GetBaseDir(), "settings.json");
                // No file yet is the normal first-run case and returns all defaults.
                if (!File.Exists(path)) return new Settings();
                var json = JObject.Parse(File.ReadAllText(path));
                // Keys are mostly camelCase, but the token and email use access_token and
                // user_email, and SaveSettings must write the same names. darkMode is read as a
                // nullable bool, so a null or absent value gives false instead of throwing.
                return new Settings
                {
                    Provider = json["provider"]?.Value<string>() ?? "openai",
                    Model = json["model"]?.Value<string>() ?? "gpt-5-mini",
                    AnthropicApiKey = json["anthropicApiKey"]?.Value<string>() ?? "",
                    OpenaiApiKey = json["openaiApiKey"]?.Value<string>() ?? "",
                    DevApiKey = json["devApiKey"]?.Value<string>() ?? "",
                    ProxyUrl = json["proxyUrl"]?.Value<string>() ?? "https://service.example/v1/chat",
                    RenderUrl = json["renderUrl"]?.Value<string>() ?? "https://render.example",
                    StorageUrl = json["storageUrl"]?.Value<string>() ?? "https://your-project.supabase.co/storage/v1/object/public",
                    AccessToken = json["access_token"]?.Value<string>() ?? "",
                    UserEmail = json["user_email"]?.Value<string>() ?? "",
                    DarkMode = json["darkMode"]?.Value<bool?>() ?? false,
                };
            }
            catch { return new Settings(); }
        }

        public static void SaveSettings(Settings s)
        {
            try
            {
                var dir = GetBaseDir();
                EnsureDir(dir);
                var path = Path.Combine(dir, "settings.json");
                // Every property is written each time, so callers must load, modify and pass back
                // a full Settings to avoid blanking fields.
                var obj = new JObject
                {
                    ["provider"] = s.Provider,
                    ["model"] = s.Model,
                    ["anthropicApiKey"] = s.AnthropicApiKey,
                    ["openaiApiKey"] = s.OpenaiApiKey,
                    ["devApiKey"] = s.DevApiKey,
                    ["proxyUrl"] = s.ProxyUrl,
                    ["renderUrl"] = s.RenderUrl,
                    ["storageUrl"] = s.StorageUrl,
                    ["access_token"] = s.AccessToken,
                    ["user_email"] = s.UserEmail,
                    ["darkMode"] = s.DarkMode,
                };
                // Errors from creating the folder or writing the file are dropped with no signal
                // to the caller.
                File.WriteAllText(path, obj.ToString(Formatting.Indented));
            }
            catch { }
        }

        /// <summary>Return settings as JSON string for JS consumption.</summary>
        public static string SettingsToJson()
        {
            // The access token and email are left out, so the JavaScript side never receives them;
            // the API keys and the dev key are included.
            var s = LoadSettings();
            return new JObject
            {
                ["provider"] = s.Provider,
                ["model"] = s.Model,
                ["anthropicApiKey"] = s.AnthropicApiKey,
                ["openaiApiKey"] = s.OpenaiApiKey,
                ["devApiKey"] = s.DevApiKey,
                ["proxyUrl"] = s.ProxyUrl,
                ["renderUrl"] = s.RenderUrl,
                ["storageUrl"] = s.StorageUrl,
                ["darkMode"] = s.DarkMode,
            }.ToString(Formatting.None);
        }

        /// <summary>Save settings from a JSON string sent by JS.</summary>
        public static void SaveSettingsFromJson(string json)
        {
            try
            {
                // Invalid JSON throws here and the whole update is dropped, leaving the stored
                // file unchanged.
                var obj = JObject.Parse(json);
                var s = LoadSettings();
                // A key that is absent or null keeps the stored value, so only changed fields need
                // to be sent. The dev key, token and email are never taken from this input.
                s.Provider = obj["provider"]?.Value<string>() ?? s.Provider;
                s.Model = obj["model"]?.Value<string>() ?? s.Model;
                s.AnthropicApiKey = obj["anthropicApiKey"]?.Value<string>() ?? s.AnthropicApiKey;
                s.OpenaiApiKey = obj["openaiApiKey"]?.Value<string>() ?? s.OpenaiApiKey;
                s.ProxyUrl = obj["proxyUrl"]?.Value<string>() ?? s.ProxyUrl;
                s.RenderUrl = obj["renderUrl"]?.Value<string>() ?? s.RenderUrl;
                s.StorageUrl = obj["storageUrl"]?.Value<string>() ?? s.StorageUrl;
                s.DarkMode = obj["darkMode"]?.Value<bool?>() ?? s.DarkMode;
                SaveSettings(s);
            }
            catch { }
        }
    }
}
