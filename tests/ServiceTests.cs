using System.Collections.Generic;
using System.IO;
using System.Threading;
using Autodesk.Revit.DB;
using DorteRa.Revit.Core;
using DorteRa.Revit.Http;
using DorteRa.Stubs.Services;
using Settings = DorteRa.Revit.Core.Settings;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DorteRa.Tests
{
    // ── Sign-in, settings, render and storage against the services stand-in ──
    public class ServiceTests : IDisposable
    {
        private readonly RevitSession _revit = new RevitSession();
        /// <summary>
        /// FreePort supplies the port; the same call is also used below to make addresses that
        /// nothing listens on.
        /// </summary>
        private readonly ServiceStandIn _svc = new ServiceStandIn(ServiceStandIn.FreePort());

        public ServiceTests() { _svc.Start(); }

        public void Dispose() => _svc.Dispose();

        /// <summary>
        /// Polls every 50 ms until the condition holds or the time runs out, then asserts it once
        /// more, so a condition met right at the deadline still passes.
        /// </summary>
        private static void WaitFor(Func<bool> condition, int seconds = 15)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition() && DateTime.UtcNow < until) Thread.Sleep(50);
            Assert.True(condition(), "condition not reached in time");
        }

        /// <summary>
        /// Loads, changes and saves the stored settings, so fields not touched by the change keep
        /// their values.
        /// </summary>
        private void SaveSettings(Action<Settings> change)
        {
            var s = LocalStorage.LoadSettings();
            change(s);
            LocalStorage.SaveSettings(s);
        }

        private bool Valid(string token) => DorteRaHttp.GetAsync(_svc.BaseUrl + "/v1/auth/validate",
            new Dictionary<string, string> { ["Authorization"] = "Bearer " + token }).Result.Ok;

        // ── Sign-in (AuthManager) ──
        [Fact]
        public void SignIn_OpensTheBrowser_PollsAndSavesTheToken()
        {
            // A stand-in xdg-open, first on PATH, records the URL the browser would open.
            var bin = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "dortera-xdg")).FullName;
            var urlFile = Path.Combine(bin, "url");
            // Any URL left by an earlier run is removed, so the wait below sees only this
            // sign-in's URL.
            File.Delete(urlFile);
            // The script writes its first argument, the URL to open, into the url file.
            File.WriteAllText(Path.Combine(bin, "xdg-open"), "#!/bin/sh\necho \"$1\" > " + urlFile + "\n");
            System.Diagnostics.Process.Start("chmod", "+x " + Path.Combine(bin, "xdg-open")).WaitForExit();
            // Prepending the folder puts this script ahead of any real xdg-open; the change lasts
            // for the rest of the process.
            Environment.SetEnvironmentVariable("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"));

            var auth = new AuthManager(_svc.BaseUrl);
            auth.StartSignIn();
            WaitFor(() => File.Exists(urlFile) && File.ReadAllText(urlFile).Trim().Length > 0);
            // The manager stays in Polling while the browser side has not approved.
            Assert.Equal(AuthState.Polling, auth.State);
            // Fetching the opened URL with an email approves the session as that user, as the
            // browser would.
            Assert.True(DorteRaHttp.GetAsync(File.ReadAllText(urlFile).Trim() + "&email=ana@example.com").Result.Ok);

            WaitFor(() => auth.State == AuthState.SignedIn);
            Assert.Equal("ana@example.com", auth.UserEmail);
            // The token obtained by polling is also written to the stored settings.
            Assert.Equal(auth.AccessToken, LocalStorage.LoadSettings().AccessToken);
            // The saved token is accepted by the chat endpoint, so it is a real session token.
            var chat = DorteRaHttp.PostAsync(_svc.BaseUrl + "/v1/chat", @"{""model"":""gpt-5-mini"",""messages"":[{""role"":""user"",""content"":""hi""}]}",
                new Dictionary<string, string> { ["Authorization"] = "Bearer " + auth.AccessToken, ["Content-Type"] = "application/json" }).Result;
            Assert.True(chat.Ok);
        }

        [Fact]
        public void CheckStoredToken_ValidRevokedMissingOffline_AndDevKey()
        {
            var token = ChatTests.SignIn(_svc);
            SaveSettings(s => s.AccessToken = token);
            var valid = new AuthManager(_svc.BaseUrl);
            // A stored token that the service validates leads to SignedIn.
            valid.CheckStoredToken();
            WaitFor(() => valid.State == AuthState.SignedIn);

            // Nothing listens on this address: the stored token is kept and the state is still
            // SignedIn, so being offline does not sign the user out.
            var offline = new AuthManager("http://127.0.0.1:" + ServiceStandIn.FreePort());
            offline.CheckStoredToken();
            WaitFor(() => offline.State == AuthState.SignedIn);
            Assert.Equal(token, offline.AccessToken);

            DorteRaHttp.PostAsync(_svc.BaseUrl + "/v1/auth/revoke", "{}", new Dictionary<string, string> { ["Authorization"] = "Bearer " + token }).Wait();
            var revoked = new AuthManager(_svc.BaseUrl);
            var states = new List<AuthState>();
            // Every state change is recorded, so the check does not depend on catching the final
            // state at the right moment.
            revoked.OnAuthStateChanged = (st, _) => { lock (states) states.Add(st); };
            revoked.CheckStoredToken();
            WaitFor(() => { lock (states) return states.Contains(AuthState.SignedOut); });
            // A token the service has revoked is dropped, and the state ends SignedOut.
            Assert.Equal("", revoked.AccessToken);

            SaveSettings(s => s.AccessToken = "");
            var none = new AuthManager(_svc.BaseUrl);
            none.CheckStoredToken();
            // With no stored token the state is SignedOut straight away, without a background
            // check.
            Assert.Equal(AuthState.SignedOut, none.State);

            SaveSettings(s => s.DevApiKey = "dev-key");
            var dev = new AuthManager(_svc.BaseUrl);
            // A dev key gives SignedIn at once with the email dev@local, even though the stored
            // token is empty at this point.
            dev.CheckStoredToken();
            Assert.Equal(AuthState.SignedIn, dev.State);
            Assert.Equal("dev@local", dev.UserEmail);
        }

        [Fact]
        public void SignOut_ClearsAndRevokes_CancelSignIn_EndsSignedOut()
        {
            var token = ChatTests.SignIn(_svc);
            SaveSettings(s => { s.AccessToken = token; s.UserEmail = "a@b.c"; });
            var auth = new AuthManager(_svc.BaseUrl);
            auth.CheckStoredToken();
            WaitFor(() => auth.State == AuthState.SignedIn);

            // SignOut switches the state and clears the stored token before returning.
            auth.SignOut();
            Assert.Equal(AuthState.SignedOut, auth.State);
            Assert.Equal("", LocalStorage.LoadSettings().AccessToken);
            // The revoke at the service is waited for, since the token only stops validating once
            // it completes.
            WaitFor(() => !Valid(token));

            auth.StartSignIn();
            auth.CancelSignIn();
            // Half a second gives any background polling time to change the state if cancelling
            // had not stopped it.
            Thread.Sleep(500);
            Assert.Equal(AuthState.SignedOut, auth.State);
        }

        // ── Settings ──
        [Fact]
        public void Settings_RoundTrip_AndJsonSaveKeepsAuth()
        {
            var all = new Settings
            {
                Provider = "anthropic", Model = "claude-opus-4-6", AnthropicApiKey = "ak", OpenaiApiKey = "ok",
                DevApiKey = "dk", ProxyUrl = "http://p/v1/chat", RenderUrl = "http://r", StorageUrl = "http://s",
                AccessToken = "tok", UserEmail = "e@x", DarkMode = true,
            };
            LocalStorage.SaveSettings(all);
            // Every field, including the token and email, survives a save and load.
            Assert.Equal(JObject.FromObject(all), JObject.FromObject(LocalStorage.LoadSettings()));

            var json = JObject.Parse(LocalStorage.SettingsToJson());
            // The JSON form of the settings leaves out the access token.
            Assert.Null(json["access_token"]);
            json["model"] = "gpt-5";
            json["storageUrl"] = "http://s2";
            LocalStorage.SaveSettingsFromJson(json.ToString());
            var after = LocalStorage.LoadSettings();
            // Saving from that JSON applies the edited model and storage URL and keeps the stored
            // token and email, which the JSON did not carry.
            Assert.Equal(("gpt-5", "http://s2", "tok", "e@x"), (after.Model, after.StorageUrl, after.AccessToken, after.UserEmail));
        }

        // ── Render ──
        [Fact]
        public void RenderCurrentView_UploadsTheCapture_AndRaisesThePreview()
        {
            SaveSettings(s => { s.RenderUrl = _svc.BaseUrl; s.AccessToken = ChatTests.SignIn(_svc); });
            SynchronizationContext.SetSynchronizationContext(null);
            string url = null;
            // The bridge is made only to receive OnRenderPreview; the tool below is run through
            // the registry, not through this bridge.
            var bridge = new ModelBridge(_revit.Registry) { OnRenderPreview = (job, u) => url = u };

            var r = _revit.Run("render_current_view", new { preset = "clay", prompt = "dusk", strength = 0.4 });
            Assert.True(r.Success, r.ToJson());
            // The preview URL comes after the tool has already returned success, so it is awaited.
            WaitFor(() => url != null);
            Assert.StartsWith(_svc.BaseUrl, url);
            // A PNG file starts with one byte followed by the letters PNG, so characters 1 to 3 of
            // the body are checked.
            Assert.Equal("PNG", DorteRaHttp.GetAsync(url).Result.Body.Substring(1, 3));
            // The form sent to the render service holds every value as a string (0.4 becomes
            // "0.4") and adds format png.
            Assert.Equal(JObject.Parse(@"{""preset"":""clay"",""prompt"":""dusk"",""strength"":""0.4"",""format"":""png""}"), _svc.LastRenderForm);
        }

        // ── Storage: typologies and templates ──
        [Fact]
        public void Storage_TypologiesAndTemplates_AreServed()
        {
            SaveSettings(s => s.StorageUrl = _svc.BaseUrl + "/storage/v1/object/public");
            var pick = _revit.Json("select_typology", new { bedrooms = 3, bathrooms = 2, stories = 1, style = "courtyard" });
            // Three bedrooms, two bathrooms, one story and the courtyard style select
            // courtyard_3bed.
            Assert.Equal("courtyard_3bed", pick["typology"].Value<string>("name"));

            var skeleton = Assert.IsType<FamilyInstance>(_revit.Created("apply_typology_skeleton", new { typology_name = "compact_2bed" }));
            Assert.Contains("compact_2bed", skeleton.Symbol.Family.Name);
            var template = Assert.IsType<FamilyInstance>(_revit.Created("apply_template", new { template_name = "starter_house", x = 2, y = 1 }));
            // x = 2 m is placed at 2 × 3.28084 ft, checked to three decimals.
            Assert.Equal(2 * 3.28084, ((LocationPoint)template.Location).Point.X, 3);
            Assert.Equal("starter_house", _revit.Json("get_template_layout", new { template_name = "starter_house" }).Value<string>("name"));

            // An unknown name fails with a message naming what was not found, for templates,
            // skeletons and template metadata.
            Assert.Equal("Template not found: nope", _revit.Run("apply_template", new { template_name = "nope" }).Error);
            Assert.Equal("Typology skeleton not found: nope", _revit.Run("apply_typology_skeleton", new { typology_name = "nope" }).Error);
            Assert.Equal("Template metadata not found: nope", _revit.Run("get_template_layout", new { template_name = "nope" }).Error);
        }

        [Fact]
        public void SelectTypology_FallsBackToTheBuiltInIndex_WhenStorageIsDown()
        {
            // Storage points at an unreachable port, so select_typology has to answer from its
            // built-in index.
            SaveSettings(s => s.StorageUrl = "http://127.0.0.1:" + ServiceStandIn.FreePort());
            Assert.Equal("compact_2bed", _revit.Json("select_typology", new { bedrooms = 2, area_sqm = 70 })["typology"].Value<string>("name"));
            // When nothing matches, the tool still succeeds (Json asserts success) and reports
            // match as false.
            Assert.False(_revit.Json("select_typology", new { bedrooms = 9, bathrooms = 9, stories = 9 }).Value<bool>("match"));
        }
    }
}
