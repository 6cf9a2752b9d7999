/*
 * Tracks whether the user is signed in and runs the browser-based sign-in against an auth server.
 * CheckStoredToken restores a token saved by LocalStorage at startup, and StartSignIn creates a
 * server session, opens its URL in a browser and hands off to PollLoop, which polls until the
 * session is authenticated, cancelled or five minutes pass. Every state change goes through
 * SetState, which raises OnAuthStateChanged. Most transitions happen inside Task.Run, so listeners
 * are called on thread-pool threads and must marshal to their own thread. SignOut and a successful
 * poll are the two places that write the token back to settings.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using DorteRa.Revit.Http;

namespace DorteRa.Revit.Core
{
    public class AuthManager
    {
        private readonly string _authServerUrl;
        private string _accessToken = "";
        private string _userEmail = "";
        private string _sessionId = "";
        private AuthState _state = AuthState.SignedOut;
        /// <summary>
        /// Replaced by each StartSignIn and cancelled by CancelSignIn; the session request and
        /// PollLoop both watch the token taken from it.
        /// </summary>
        private CancellationTokenSource _pollCts;

        /// <summary>
        /// Receives the new state together with _userEmail as it stands at that moment.
        /// </summary>
        public Action<AuthState, string> OnAuthStateChanged;
        public Action<string> OnAuthError;

        public AuthState State => _state;
        public string AccessToken => _accessToken;
        public string UserEmail => _userEmail;

        public AuthManager(string authServerUrl = "https://service.example")
        {
            _authServerUrl = authServerUrl;
        }

        /// <summary>
        /// Validate cached token on startup.
        /// </summary>
        public void CheckStoredToken()
        {
            // Loading never throws; a missing or unreadable file yields defaults with empty keys,
            // which leads to SignedOut below.
            var s = LocalStorage.LoadSettings();

            // Dev mode: if DevApiKey is set, skip auth entirely
            if (!string.IsNullOrEmpty(s.DevApiKey))
            {
                _accessToken = s.DevApiKey;
                _userEmail   = "dev@local";
                SetState(AuthState.SignedIn);
                return;
            }

            if (string.IsNullOrEmpty(s.AccessToken))
            {
                SetState(AuthState.SignedOut);
                return;
            }

            // The cached token is usable at once, but State is not changed until the background
            // validation finishes, so listeners first hear about it from that task.
            _accessToken = s.AccessToken;
            _userEmail = s.UserEmail;

            // Validate in background
            Task.Run(async () =>
            {
                try
                {
                    var resp = await DorteRaHttp.GetAsync(
                        _authServerUrl + "/v1/auth/validate",
                        new Dictionary<string, string> { ["Authorization"] = "Bearer " + _accessToken });

                    // Any non-success status, such as a rejected or expired token, drops the
                    // in-memory token and email.
                    if (resp.Ok)
                    {
                        SetState(AuthState.SignedIn);
                    }
                    else
                    {
                        _accessToken = "";
                        _userEmail = "";
                        SetState(AuthState.SignedOut);
                    }
                }
                catch
                {
                    // Offline — trust cached token
                    if (!string.IsNullOrEmpty(_accessToken))
                        SetState(AuthState.SignedIn);
                    else
                        SetState(AuthState.SignedOut);
                }
            });
        }

        /// <summary>
        /// Start browser-based sign-in.
        /// </summary>
        public void StartSignIn()
        {
            // Calls made while a sign-in is already polling are ignored, so only one session and
            // one poll loop run at a time.
            if (_state == AuthState.Polling) return;
            SetState(AuthState.Polling);
            // Made before the session request, so a cancel while it is in flight also stops this
            // attempt.
            var cts = _pollCts = new CancellationTokenSource();

            Task.Run(async () =>
            {
                try
                {
                    // 1. Create session
                    var sessionResp = await DorteRaHttp.PostAsync(
                        _authServerUrl + "/v1/auth/session",
                        "{}",
                        new Dictionary<string, string> { ["Content-Type"] = "application/json" });
                    // A cancel during the session request returns quietly, because CancelSignIn
                    // has already reported SignedOut.
                    if (cts.IsCancellationRequested) return;

                    if (!sessionResp.Ok)
                    {
                        OnAuthError?.Invoke("Failed to create auth session");
                        SetState(AuthState.SignedOut);
                        return;
                    }

                    var sessionJson = JObject.Parse(sessionResp.Body);
                    // Kept in a field because PollLoop reads it to build each poll URL; a body
                    // that is not JSON throws above and is reported by the catch below.
                    _sessionId = sessionJson.Value<string>("session_id") ?? "";
                    var authUrl = sessionJson.Value<string>("auth_url") ?? "";

                    if (string.IsNullOrEmpty(_sessionId) || string.IsNullOrEmpty(authUrl))
                    {
                        OnAuthError?.Invoke("Invalid auth session response");
                        SetState(AuthState.SignedOut);
                        return;
                    }

                    // 2. Open browser
                    // Mono cannot shell-open a URL on Linux, so there xdg-open is started directly.
                    if (Type.GetType("Mono.Runtime") != null)
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("xdg-open", "\"" + authUrl + "\"") { UseShellExecute = false });
                    else
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(authUrl) { UseShellExecute = true });

                    // 3. Poll for completion
                    await PollLoop(cts.Token);
                }
                catch (Exception ex)
                {
                    // Covers parse errors, a browser process that fails to start and unexpected
                    // exceptions from the poll loop.
                    OnAuthError?.Invoke("Sign-in error: " + ex.Message);
                    SetState(AuthState.SignedOut);
                }
            });
        }

        /// <summary>
        /// Cancel in-progress sign-in.
        /// </summary>
        public void CancelSignIn()
        {
            // Cancelling wakes PollLoop from its delay; the state is set here rather than there,
            // so a cancelled loop ends without a second notification.
            _pollCts?.Cancel();
            _sessionId = "";
            SetState(AuthState.SignedOut);
        }

        /// <summary>
        /// Sign out and clear tokens.
        /// </summary>
        public void SignOut()
        {
            // The token is copied before the fields are cleared because the revoke request below
            // still needs it.
            var token = _accessToken;
            _accessToken = "";
            _userEmail = "";
            _sessionId = "";

            // Load, edit and save keeps the other settings as they were; only the token and email
            // are blanked on disk.
            var s = LocalStorage.LoadSettings();
            s.AccessToken = "";
            s.UserEmail = "";
            LocalStorage.SaveSettings(s);

            // Listeners hear SignedOut before the revoke runs, so sign-out does not wait on the
            // network.
            SetState(AuthState.SignedOut);

            // Best-effort revoke
            if (!string.IsNullOrEmpty(token))
            {
                // Revocation failures are ignored; local sign-out has already happened whether or
                // not the server forgets the token.
                Task.Run(async () =>
                {
                    try
                    {
                        await DorteRaHttp.PostAsync(
                            _authServerUrl + "/v1/auth/revoke",
                            "{}",
                            new Dictionary<string, string>
                            {
                                ["Authorization"] = "Bearer " + token,
                                ["Content-Type"] = "application/json"
                            });
                    }
                    catch { }
                });
            }
        }

        private async Task PollLoop(CancellationToken ct)
        {
            // With a 3000 ms delay before each request, the five-minute window allows at most
            // about 100 polls.
            var deadline = DateTime.UtcNow.AddMinutes(5);

            while (DateTime.UtcNow < deadline && !ct.IsCancellationRequested)
            {
                // Cancelling during this delay ends the loop quietly; CancelSignIn has already set
                // SignedOut.
                try { await Task.Delay(3000, ct); } catch (OperationCanceledException) { break; }
                if (ct.IsCancellationRequested) break;

                try
                {
                    // A non-success status, a body that is not JSON or any other failure only
                    // skips this round; polling goes on until the deadline.
                    var resp = await DorteRaHttp.GetAsync(_authServerUrl + "/v1/auth/poll?session=" + _sessionId, null);
                    // Checking cancellation after the response arrives stops a late success from
                    // signing in after the user cancelled.
                    if (!resp.Ok || ct.IsCancellationRequested) continue;

                    var json = JObject.Parse(resp.Body);
                    var status = json.Value<string>("status") ?? "";

                    // Any other status, including an empty one, counts as still pending.
                    if (status == "authenticated")
                    {
                        _accessToken = json.Value<string>("access_token") ?? "";
                        _userEmail = json.Value<string>("email") ?? "";

                        // Persisted so CheckStoredToken can restore the session on the next start.
                        var s = LocalStorage.LoadSettings();
                        s.AccessToken = _accessToken;
                        s.UserEmail = _userEmail;
                        LocalStorage.SaveSettings(s);

                        SetState(AuthState.SignedIn);
                        return;
                    }
                    // pending — continue polling
                }
                catch { }
            }

            // Reached on timeout; a cancelled loop stays silent because CancelSignIn already set
            // the state.
            if (!ct.IsCancellationRequested)
            {
                OnAuthError?.Invoke("Authentication timed out. Please try again.");
                SetState(AuthState.SignedOut);
            }
        }

        /// <summary>
        /// The field is written before the event fires, so a listener reading State sees the new
        /// value.
        /// </summary>
        private void SetState(AuthState newState)
        {
            _state = newState;
            OnAuthStateChanged?.Invoke(newState, _userEmail);
        }
    }
}
