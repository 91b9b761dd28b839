/*
 * Manages the embedded browser surfaces for the app's services. Every surface shares one
 * CoreWebView2 environment in the Browser data folder, and each service gets its own named profile
 * so its cookies and sessions stay separate. Before that environment is first created, queued
 * profile deletions run and old per-service folders are migrated, because WebView2 must not yet
 * hold those folders. After navigation, Telegram and Instagram views are read by injected scripts
 * for a short account tag, which is stored in _phoneTails, saved, and pushed onto the service's
 * button. Changed advanced options queue a view to be rebuilt. window.open requests that carry a
 * size or position become tracked popup forms, which lock and unlock hide and show.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Text;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using TelmeTor.Models;
using TelmeTor.Controls;
using TelmeTor.Services;

namespace TelmeTor
{
    // MainForm.Views.cs — صفحات الخدمات والنوافذ المنبثقة:
    // ملف WebView2 معزول (ProfileName) لكل خدمة، تطبيق الإعدادات المتقدمة
    // (User-Agent / CSS / JS)، إعادة إنشاء الواجهة عند تغييرها، ونوافذ WebView2
    // المنبثقة (HandleNewWindow).
    public partial class MainForm
    {
        /// <summary>
        /// Logs one summary line with the Instagram service count and the distinct hosts of all
        /// service URLs, where unparsable URLs appear as "?". It then logs one line per Instagram
        /// service with its icon, permission, hibernation and load state. Any exception is logged
        /// and swallowed, so a diagnostic call never disturbs its caller.
        /// </summary>
        private void LogInstagramDiag()
        {
            try
            {
                var items = _services ?? new System.Collections.Generic.List<ServiceItem>();
                AppLog.Info("IgDiag: instagram services=" + items.Count(x => x.IsInstagram()) + " of " + items.Count + " | hosts=" +
                            string.Join(",", items.Select(x => { System.Uri u; return System.Uri.TryCreate(x.Url ?? "", System.UriKind.Absolute, out u) ? u.Host : "?"; }).Distinct()));
                foreach (var svc in items.Where(x => x.IsInstagram()))
                {
                    WebView2 v;
                    // loaded is true only when a view exists and its core is initialized;
                    // v.CoreWebView2 is read only in that case, so page shows "-" otherwise.
                    bool loaded = _views.TryGetValue(svc.Id, out v) && v != null && v.CoreWebView2 != null;
                    // siteIcon reports "-" when no path is set, otherwise "ok" or "missing"
                    // depending on whether the file exists on disk.
                    var icoPath = svc.IconPath ?? "";
                    AppLog.Info("IgDiag: " + svc.Name + " preset=" + svc.IsInstagramPreset() + " template=" + svc.UsesInstagramTemplate() +
                                " custom=" + svc.CustomIcon + " builtIn=" + (svc.BuiltInIcon ?? "-") + " chosen=" + svc.IconChosen +
                                " siteIcon=" + (icoPath.Length == 0 ? "-" : File.Exists(icoPath) ? "ok" : "missing") +
                                " allowed=" + IsServiceAllowed(svc) + " hibernated=" + _hibernated.Contains(svc.Id) +
                                " loaded=" + loaded + " page=" + (loaded ? (v.CoreWebView2.Source ?? "") : "-") +
                                " tag=" + (PhoneTailFor(svc.Id) ?? "-"));
                }
            }
            catch (Exception ex) { AppLog.Error("IgDiag", ex); }
        }

        /// <summary>
        /// Hooks a delayed tag read onto every completed navigation of the view: 8 s for Telegram
        /// presets and 6 s for Instagram services, so the page can render before scripts run.
        /// Nothing is hooked if the core is not initialized yet, so this must follow
        /// EnsureCoreWebView2.
        /// </summary>
        private void AttachAccountTag(WebView2 view, ServiceItem svc)
        {
            if (svc == null || view.CoreWebView2 == null) return;
            string id = svc.Id;
            // The Telegram check comes first, so a service that matches both tests takes the
            // Telegram path.
            if (svc.IsTelegramPreset())
            {
                view.CoreWebView2.NavigationCompleted += async (s, e) =>
                {
                    await Task.Delay(8000);
                    await ReadTelegramTagAsync(view, id);
                };
            }
            else if (svc.IsInstagram())
            {
                view.CoreWebView2.NavigationCompleted += async (s, e) =>
                {
                    await Task.Delay(6000);
                    await ReadInstagramTagAsync(view, id);
                };
            }
        }

        /// <summary>
        /// Injects TelegramJs, waits 2 s, then reads window.__aspTg. A reply of the form
        /// "P&lt;digits&gt;|&lt;text&gt;" yields the last three digits. If there are fewer than
        /// three digits, it yields up to four leading characters of the text after the bar. A new
        /// tag is saved to _phoneTails and set on the service button. A reply without a tag leaves
        /// the stored value untouched.
        /// </summary>
        private async Task ReadTelegramTagAsync(WebView2 view, string serviceId)
        {
            // Add returns false while a read for this service is already running, so overlapping
            // navigations do not double the work; the finally block frees the slot.
            if (!_tagReading.Add(serviceId)) return;
            try
            {
                if (view == null || view.IsDisposed || view.CoreWebView2 == null) return;
                var pageUrl = view.CoreWebView2.Source ?? "";
                // Only the Telegram web page is read; any other page the view has navigated to is
                // skipped.
                if (pageUrl.IndexOf("web.telegram.org", StringComparison.OrdinalIgnoreCase) < 0) return;

                await view.CoreWebView2.ExecuteScriptAsync(TelegramJs);
                await Task.Delay(2000);
                // The view can be disposed during the waits, for example by RecreateView, so it is
                // checked again before the second script call.
                if (view.IsDisposed || view.CoreWebView2 == null) return;
                // ExecuteScriptAsync returns a JSON value, so a string reply arrives wrapped in
                // quotes, which Trim('"') strips.
                var raw = (await view.CoreWebView2.ExecuteScriptAsync("window.__aspTg||''") ?? "").Trim('"');

                string tail = null;
                if (raw.StartsWith("P"))
                {
                    int bar = raw.IndexOf('|');
                    // Example: "P+1 555 0123|ann" keeps the digits "15550123" and tail becomes
                    // "123". Without a bar, everything after the P is treated as the phone part.
                    string phone = new string((bar > 0 ? raw.Substring(1, bar - 1) : raw.Substring(1)).Where(char.IsDigit).ToArray());
                    string um = bar > 0 ? raw.Substring(bar + 1) : "";
                    if (phone.Length >= 3) tail = phone.Substring(phone.Length - 3);
                    else if (um.Length > 0) tail = um.Length > 4 ? um.Substring(0, 4) : um;
                }

                // diagnostic: log the first read per session so it is visible
                if (_phoneTailLogged.Add(serviceId))
                {
                    var sname = _services == null ? null : _services.FirstOrDefault(x => x.Id == serviceId);
                    AppLog.Info("TelegramTag: " + (sname != null ? sname.Name : serviceId) + " → " + (tail ?? ("none (" + (raw.Length == 0 ? "no reply" : (raw.StartsWith("P") ? "empty" : raw)) + ")")) + " page=" + pageUrl);
                }

                // Unlike the Instagram reader, a missing tag never clears a stored one here.
                if (tail == null) return;
                // The tail dictionary is loaded lazily on the first write.
                if (_phoneTails == null) LoadPhoneTails();
                string old;
                _phoneTails.TryGetValue(serviceId, out old);
                // An unchanged tag skips the save and the button update.
                if (old == tail) return;
                _phoneTails[serviceId] = tail;
                SavePhoneTails();
                TelmeTor.Controls.ServiceButton btn;
                if (_buttons.TryGetValue(serviceId, out btn))
                    btn.PhoneTail = tail;
            }
            catch (Exception ex) { AppLog.Error("ReadTelegramTag", ex); }
            finally { _tagReading.Remove(serviceId); }
        }

        /// <summary>
        /// Starts a same-origin fetch of the account form data that carries the page's cookies,
        /// waits 2.5 s, then reads window.__aspIgUser. A username gives a tag of its first four
        /// characters, so "example_user" becomes "exam". A "-&lt;status&gt;" or "-err" reply
        /// removes the stored tag. An empty reply keeps it.
        /// </summary>
        private async Task ReadInstagramTagAsync(WebView2 view, string serviceId)
        {
            if (!_tagReading.Add(serviceId)) return;
            // The read time is stamped once the busy guard passes, even if the page checks below
            // then return early.
            _igLastRead[serviceId] = DateTime.Now;
            try
            {
                if (view == null || view.IsDisposed || view.CoreWebView2 == null) return;
                var pageUrl = view.CoreWebView2.Source ?? "";
                // Only pages under instagram.com are read; the fetch path is relative, so it
                // targets whatever origin is loaded.
                if (pageUrl.IndexOf("instagram.com", StringComparison.OrdinalIgnoreCase) < 0) return;

                // kick off the same-origin API fetch; the result lands in
                // window.__aspIgUser (success, or '-<status>' on failure)
                await view.CoreWebView2.ExecuteScriptAsync(
                    "(function(){try{window.__aspIgUser='';fetch('/api/v1/accounts/edit/web_form_data/',{credentials:'include'," +
                    "headers:{'X-IG-App-ID':'YOUR_IG_APP_ID','X-Requested-With':'XMLHttpRequest'}})" +
                    ".then(function(r){return r.ok?r.json():{status:r.status};}).then(function(j){" +
                    "window.__aspIgUser=(j&&j.form_data&&j.form_data.username)||('-'+((j&&j.status)||''));}).catch(function(e){window.__aspIgUser='-err';});return 1;}catch(e){return 0;}})()");
                await Task.Delay(2500);
                if (view.IsDisposed || view.CoreWebView2 == null) return;
                var raw = (await view.CoreWebView2.ExecuteScriptAsync("window.__aspIgUser||''") ?? "").Trim('"');

                // ok means a non-empty reply that is not one of the "-" failure markers written by
                // the script.
                bool ok = raw.Length > 0 && !raw.StartsWith("-");
                string tail = ok ? (raw.Length > 4 ? raw.Substring(0, 4) : raw) : null;

                // first read per session per service is logged
                if (_phoneTailLogged.Add(serviceId))
                {
                    var sname = _services == null ? null : _services.FirstOrDefault(x => x.Id == serviceId);
                    AppLog.Info("AccountTag: " + (sname != null ? sname.Name : serviceId) + " → " +
                                (ok ? tail : ("no account (" + (raw.Length == 0 ? "no reply" : raw) + ")")));
                }
                // no reply keeps the previous tag; a '-<status>' reply clears it
                if (!ok && raw.Length == 0) return;

                if (_phoneTails == null) LoadPhoneTails();
                string old;
                _phoneTails.TryGetValue(serviceId, out old);
                if (old == tail) return;
                // A failure reply makes tail null, which deletes the entry; the button is then
                // given null as well.
                if (tail == null) _phoneTails.Remove(serviceId); else _phoneTails[serviceId] = tail;
                SavePhoneTails();
                TelmeTor.Controls.ServiceButton btn;
                if (_buttons.TryGetValue(serviceId, out btn))
                    btn.PhoneTail = tail;
            }
            catch (Exception ex) { AppLog.Error("ReadInstagramTag", ex); }
            finally { _tagReading.Remove(serviceId); }
        }

        /// <summary>
        /// Applies a service's overrides to an initialized view. The user agent is set first, then
        /// CSS and JS are registered as document-created scripts, so they run on every later
        /// navigation, then the spell-check script. A custom user agent takes precedence over the
        /// Google rule. Any failure is swallowed, and the remaining options are left unapplied.
        /// </summary>
        private async Task ApplyAdvancedOptions(WebView2 view, ServiceItem svc)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(svc.UserAgent))
                    view.CoreWebView2.Settings.UserAgent = svc.UserAgent.Trim();
                else if (IsGoogleUrl(svc.Url))
                    // Google blocks embedded WebView2 ("This browser or app may not be
                    // secure"). Announce a Chrome-like identity instead (the Edg/ token
                    // is removed) so Google treats the embedded browser as a normal one.
                    view.CoreWebView2.Settings.UserAgent = ChromeLikeUserAgent(view.CoreWebView2.Settings.UserAgent);

                if (!string.IsNullOrWhiteSpace(svc.CustomCss))
                {
                    string css = svc.CustomCss;
                    // The CSS travels as a JsString literal. The style element is added once per
                    // document, keyed by its id, only in the top frame, and waits for
                    // DOMContentLoaded while the document is still loading.
                    string script =
                        "(function(){if(window.top!==window)return;var css=" + JsString(css) + ";" +
                        "function add(){if(document.getElementById('asphub-css'))return;var s=document.createElement('style');s.id='asphub-css';s.textContent=css;(document.head||document.documentElement).appendChild(s);}" +
                        "if(document.readyState==='loading')document.addEventListener('DOMContentLoaded',add);else add();})();";
                    await view.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(script);
                }

                if (!string.IsNullOrWhiteSpace(svc.CustomJs))
                {
                    string js = svc.CustomJs;
                    // Custom JS is spliced in verbatim inside try/catch, so a throwing script only
                    // logs to the console. The surrounding newlines keep a trailing line comment
                    // in the user code from swallowing the closing brace.
                    string script =
                        "(function(){if(window.top!==window)return;" +
                        "function run(){try{\n" + js + "\n}catch(e){console.error('TelmeTor custom JS',e);}}" +
                        "if(document.readyState==='loading')document.addEventListener('DOMContentLoaded',run);else run();})();";
                    await view.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(script);
                }

                if (svc.DisableSpellCheck)
                    await view.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(SpellOffJs);
            }
            catch { /* never break a service on a bad custom script */ }
        }

        // Escape a string for embedding as a JavaScript source literal.
        private static string JsString(string s)
        {
            var sb = new StringBuilder("\"");
            foreach (char c in s ?? "")
            {
                switch (c)
                {
                    case '\\': sb.Append("\\\\"); break;
                    case '"': sb.Append("\\\""); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\u2028': sb.Append("\\u2028"); break;
                    case '\u2029': sb.Append("\\u2029"); break;
                    case '<': sb.Append("\\u003c"); break; // keep inline scripts safe
                    default: sb.Append(c); break;
                }
            }
            return sb.Append('"').ToString();
        }

        // dispose the existing surface and create a fresh one
        private async void RecreateView(string serviceId)
        {
            WebView2 old;
            // The old view is removed from the panel, disposed and dropped from _views before
            // OnViewRemoved is raised. The new view is then built through SelectService for the
            // active service, or in the background through EnsureViewAsync for the others.
            if (_views.TryGetValue(serviceId, out old))
            {
                panelContent.Controls.Remove(old);
                old.Dispose();
                _views.Remove(serviceId);
                OnViewRemoved(serviceId);
            }
            // The lookup runs after removal, so a service that is gone or no longer allowed still
            // loses its old view but gets no new one.
            var svc = _services.FirstOrDefault(x => x.Id == serviceId);
            if (svc == null || !IsServiceAllowed(svc)) return;
            if (serviceId == _activeId)
                SelectService(serviceId);
            else
                await EnsureViewAsync(svc);
        }

        // record open services whose advanced options changed
        private void QueueAdvancedRecreate(List<ServiceItem> oldList, List<ServiceItem> newList)
        {
            // A service is queued only if it appears in both lists, its advanced options differ
            // and it currently has a live view.
            foreach (var n in newList)
            {
                var o = oldList.FirstOrDefault(x => x.Id == n.Id);
                if (o != null && o.AdvancedDiffers(n) && _views.ContainsKey(n.Id))
                    _pendingRecreate.Add(n.Id);
            }
        }

        private void RunQueuedRecreate()
        {
            // The set is copied and cleared first, so ids queued while the loop runs are kept for
            // the next call.
            var ids = _pendingRecreate.ToList();
            _pendingRecreate.Clear();
            foreach (var id in ids) RecreateView(id);
        }

        // ---------------- WebView / window plumbing ----------------

        private static string BrowserDataFolder
        {
            // Used as the UserDataFolder of the shared environment; profiles live beneath it.
            get { return Path.Combine(ServiceStore.BaseFolder, "Browser"); }
        }

        // isolated profile name per service
        private static string ProfileNameFor(string serviceId)
        {
            // Every character that is not a letter, digit, '_' or '-' becomes '_', so "svc:1/a"
            // becomes "svc_1_a". A null id maps to "default", and the result is cut to 60
            // characters.
            string raw = new string((serviceId ?? "default").Select(c => char.IsLetterOrDigit(c) || c == '_' || c == '-' ? c : '_').ToArray());
            return raw.Length <= 60 ? raw : raw.Substring(0, 60);
        }

        // WebView2 keeps each profile in a subfolder of the environment's
        // UserDataFolder
        private static string ProfileFolderFor(string serviceId)
        {
            // Must build the same name that CreateProfileOptions passes as ProfileName, or
            // migration and deletion would miss the folder WebView2 actually uses.
            return Path.Combine(BrowserDataFolder, "EBWebView", ProfileNameFor(serviceId));
        }

        // one shared CoreWebView2 environment (user-data folder) for every surface
        private Task<CoreWebView2Environment> GetSharedEnvironmentAsync()
        {
            // retry if the previous attempt faulted
            if (_sharedEnvTask != null && (_sharedEnvTask.IsFaulted || _sharedEnvTask.IsCanceled))
                _sharedEnvTask = null;
            // Every caller receives the same task, so concurrent surfaces await a single
            // environment creation.
            if (_sharedEnvTask == null)
            {
                if (!_profilesPrepared)
                {
                    // The flag is set before the work, so cleanup and migration run at most once
                    // per form instance.
                    _profilesPrepared = true;
                    DeletePendingProfiles();   // before any WebView2 touches the folders
                    MigrateOldProfiles();
                }
                Directory.CreateDirectory(BrowserDataFolder);
                // retry once after a short delay: a just-exited instance may still be
                // releasing the shared user-data folder
                _sharedEnvTask = CreateEnvironmentWithRetryAsync();
            }
            return _sharedEnvTask;
        }

        private static async Task<CoreWebView2Environment> CreateEnvironmentWithRetryAsync()
        {
            // The same options object is reused for the retry.
            var options = new CoreWebView2EnvironmentOptions(null, null, null, false, null)
            {
                AdditionalBrowserArguments = BrowserArgs,
                Language = L.Code
            };
            try
            {
                // A null browser folder lets WebView2 use the installed runtime.
                return await CoreWebView2Environment.CreateAsync(null, BrowserDataFolder, options);
            }
            catch (Exception ex)
            {
                AppLog.Error("CreateEnvironment (retrying)", ex);
                await Task.Delay(2500);
                // A second failure propagates and faults the task, which GetSharedEnvironmentAsync
                // discards on its next call.
                return await CoreWebView2Environment.CreateAsync(null, BrowserDataFolder, options);
            }
        }

        // close every other open form; popup windows only when includePopups is set
        private bool CloseOtherForms(bool includePopups)
        {
            bool any = false;
            // The snapshot is needed because closing a form changes Application.OpenForms during
            // iteration. Close exceptions are ignored, and any reports whether at least one Close
            // call returned normally.
            foreach (Form f in Application.OpenForms.Cast<Form>().Where(x => x != this).ToList())
            {
                if (!includePopups && _popupForms.Contains(f)) continue;
                try { f.Close(); any = true; } catch { }
            }
            return any;
        }

        // lock conceals popup windows too; visibility is restored on unlock
        private void HidePopupsForLock()
        {
            // Only popups that are visible are recorded, so a popup that was already hidden stays
            // hidden after unlock.
            foreach (Form f in _popupForms.Where(x => !x.IsDisposed && x.Visible).ToList())
            {
                f.Hide();
                _popupsHiddenByLock.Add(f);
            }
        }

        private void ShowPopupsAfterUnlock()
        {
            // Disposed popups are skipped; the others are shown again, owned by this form, and the
            // list is then emptied.
            foreach (Form f in _popupsHiddenByLock.Where(x => !x.IsDisposed).ToList())
                f.Show(this);
            _popupsHiddenByLock.Clear();
        }

        // isolated profile: own cookies/session for the service
        private static CoreWebView2ControllerOptions CreateProfileOptions(CoreWebView2Environment env, string serviceId)
        {
            // ProfileName ties the controller to the service's profile folder; with InPrivate off,
            // cookies and storage persist on disk.
            var o = env.CreateCoreWebView2ControllerOptions();
            o.ProfileName = ProfileNameFor(serviceId);
            o.IsInPrivateModeEnabled = false;
            return o;
        }

        // one-time migration: a service's old data was under
        // Services\<id>\WebView2\EBWebView\Default; if no profile folder exists yet,
        // copy it into the new layout so the login session survives
        private void MigrateOldProfiles()
        {
            // For each service, an existing new-layout profile means the whole old per-service
            // folder is deleted. Otherwise an old Default profile is copied across. The old folder
            // therefore survives the copy and is removed on the next run's pass. A failed delete
            // is ignored and retried then.
            try
            {
                foreach (var svc in _services ?? new List<ServiceItem>())
                {
                    string oldDir = Path.Combine(ServiceStore.GetProfileFolder(svc.Id), "EBWebView", "Default");
                    string newDir = ProfileFolderFor(svc.Id);
                    // the per-service folder is retired; once the new profile exists,
                    // remove the old tree entirely
                    string oldRoot = ServiceStore.GetProfileFolder(svc.Id);
                    if (Directory.Exists(newDir) && Directory.Exists(oldRoot))
                    {
                        try { Directory.Delete(oldRoot, true); AppLog.Info("Removed old profile folder " + svc.Id); }
                        catch { }
                        continue;
                    }
                    if (Directory.Exists(oldDir) && !Directory.Exists(newDir))
                    {
                        CopyDirectory(oldDir, newDir);
                        AppLog.Info("Migrated profile " + svc.Id);
                    }
                }
            }
            catch (Exception ex) { AppLog.Error("MigrateOldProfiles", ex); }
        }

        private static void CopyDirectory(string from, string to)
        {
            // Recurses through subfolders; a file that fails to copy, such as a locked one, is
            // skipped, while directory errors reach the caller's catch.
            Directory.CreateDirectory(to);
            foreach (var f in Directory.GetFiles(from))
            {
                try { File.Copy(f, Path.Combine(to, Path.GetFileName(f)), true); } catch { }
            }
            foreach (var d in Directory.GetDirectories(from))
                CopyDirectory(d, Path.Combine(to, Path.GetFileName(d)));
        }

        // queue a service's profile + auto icon for deletion after restart
        private void QueueProfileDelete(string serviceId)
        {
            // Duplicate ids are ignored, and settings are saved at once so the queue survives an
            // exit before the next start.
            if (string.IsNullOrEmpty(serviceId)) return;
            if (_settings.PendingProfileDeletes == null) _settings.PendingProfileDeletes = new List<string>();
            if (!_settings.PendingProfileDeletes.Contains(serviceId)) _settings.PendingProfileDeletes.Add(serviceId);
            SaveSettings();
        }

        private void QueueProfileDeletes(List<ServiceItem> oldList, List<ServiceItem> newList)
        {
            // Every id present in oldList but missing from newList is queued.
            var keep = new HashSet<string>(newList.Select(x => x.Id));
            foreach (var o in oldList)
                if (!keep.Contains(o.Id)) QueueProfileDelete(o.Id);
        }

        // runs before any WebView2 environment exists; reclaims space of
        // services deleted previously
        private void DeletePendingProfiles()
        {
            // The list is iterated over a copy because entries are removed as they are handled.
            // Ids that are services again are dropped without deleting. A failed delete keeps its
            // id queued for the next start. Settings are saved once at the end.
            var pending = _settings.PendingProfileDeletes;
            if (pending == null || pending.Count == 0) return;
            var keep = new HashSet<string>((_services ?? new List<ServiceItem>()).Select(x => x.Id));
            foreach (var id in pending.ToList())
            {
                if (keep.Contains(id)) { pending.Remove(id); continue; } // re-added, don't delete
                try
                {
                    // Both the new-layout profile folder and the old per-service folder are
                    // removed.
                    foreach (var dir in new[] { ProfileFolderFor(id), ServiceStore.GetProfileFolder(id) })
                        if (Directory.Exists(dir)) Directory.Delete(dir, true);
                    string ico = IconStore.GetAutoIconPath(id);
                    if (File.Exists(ico)) File.Delete(ico);
                    pending.Remove(id);
                    AppLog.Info("Deleted profile data " + id);
                }
                catch (Exception ex) { AppLog.Error("DeleteProfile " + id, ex); }
            }
            try { SettingsStore.Save(_settings); } catch { }
        }

        // window.open support: flat popup window bound to its own browser instance
        private async void HandleNewWindow(string serviceId, CoreWebView2NewWindowRequestedEventArgs e)
        {
            // links that are handled in place in the service's own view open no popup
            if (IsInPlaceChatLink(serviceId, e.Uri))
            {
                // Marking the request handled without assigning NewWindow stops WebView2 from
                // opening any window for the link.
                e.Handled = true;
                return;
            }
            // Only requests carrying a size or a position become popups; everything else goes to
            // the system browser.
            var features = e.WindowFeatures;
            if (features == null || !(features.HasSize || features.HasPosition))
            {
                // no size/position = ordinary link: let the system browser handle it
                e.Handled = true;
                OpenExternal(e.Uri);
                return;
            }
            // popup creation is asynchronous: hold a deferral until it is done
            var deferral = e.GetDeferral();
            Form popup = null;
            try
            {
                // Missing sizes or sizes of 200 or less fall back to 520 by 680, and the result is
                // capped at 1200 by 900. A requested width of 150 becomes 520, and one of 1600
                // becomes 1200.
                int w = (features.HasSize && features.Width > 200) ? (int)features.Width : 520;
                int h = (features.HasSize && features.Height > 200) ? (int)features.Height : 680;
                popup = new Form
                {
                    Text = "TelmeTor",
                    Icon = _appIcon ?? this.Icon,
                    StartPosition = FormStartPosition.CenterParent,
                    ClientSize = new Size(Math.Min(w, 1200), Math.Min(h, 900)),
                    ShowInTaskbar = false
                };
                WebView2 wv = new WebView2 { Dock = DockStyle.Fill };
                popup.Controls.Add(wv);
                Form tracked = popup;
                // Tracking starts before Show, and FormClosed removes the form from both lists, so
                // lock and unlock never touch a closed popup.
                _popupForms.Add(tracked);
                tracked.FormClosed += (s2, a2) => { _popupForms.Remove(tracked); _popupsHiddenByLock.Remove(tracked); };
                // The window appears at once and the browser fills it once the environment and
                // controller are ready.
                popup.Show(this);
                ThemeManager.ApplyTitleBar(popup, ThemeManager.Current); // themed title bar

                CoreWebView2Environment env = await GetSharedEnvironmentAsync();
                // The service's own profile is used, so the popup shares cookies and the sign-in
                // session with the main view.
                await wv.EnsureCoreWebView2Async(env, CreateProfileOptions(env, serviceId));
                wv.CoreWebView2.Settings.AreDevToolsEnabled = _settings.DeveloperMode;
                // popups of a Google service are account/sign-in pages, which Google
                // blocks for "embedded browsers" — announce a Chrome-like identity
                if (IsGoogleUrl(e.Uri))
                    wv.CoreWebView2.Settings.UserAgent = ChromeLikeUserAgent(wv.CoreWebView2.Settings.UserAgent);

                Form form = popup;
                wv.CoreWebView2.WindowCloseRequested += (s, a) => form.Close();
                wv.CoreWebView2.DocumentTitleChanged += (s, a) =>
                {
                    if (!form.IsDisposed && wv.CoreWebView2 != null)
                        form.Text = wv.CoreWebView2.DocumentTitle;
                };
                wv.CoreWebView2.NewWindowRequested += (s, a) =>
                {
                    // nested popups open in the system browser instead of
                    // being dropped silently
                    a.Handled = true;
                    OpenExternal(a.Uri);
                };
                // Assigning NewWindow while the deferral is held makes the opener's window.open
                // return this popup's page.
                e.NewWindow = wv.CoreWebView2;
                e.Handled = true;
            }
            catch (Exception ex)
            {
                AppLog.Error("Popup", ex);
                // On failure the half-built popup is closed and the URL is handed to the system
                // browser instead.
                if (popup != null && !popup.IsDisposed) popup.Close();
                e.Handled = true;
                OpenExternal(e.Uri);
            }
            finally
            {
                // Completing in finally lets WebView2 continue whether or not the popup was built.
                deferral.Complete();
            }
        }

        // google.com and its country domains
        private static bool IsGoogleUrl(string url)
        {
            Uri u;
            return Uri.TryCreate(url ?? "", UriKind.Absolute, out u) &&
                   (u.Host.EndsWith("google.com", StringComparison.OrdinalIgnoreCase) ||
                    u.Host.IndexOf(".google.", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        // the default user agent without its Edg/ token
        private static string ChromeLikeUserAgent(string defaultUa)
        {
            if (string.IsNullOrEmpty(defaultUa)) return defaultUa;
            // Removes the token and its leading spaces, so "Chrome/1.0 Safari/1.0 Edg/1.2.3"
            // becomes "Chrome/1.0 Safari/1.0"; a null or empty agent is returned as is.
            return Regex.Replace(defaultUa, @"\s*Edg/[\d\.]+", "");
        }

        private void StartChatPhoneDiag()
        {
        }

        private static bool RealEstateRegistered()
        {
            // the realestate URL protocol is registered per user under HKCU\Software\Classes\realestate
            try
            {
                // Registered means the open command key exists and its default value is a
                // non-empty string; any registry error counts as not registered.
                using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Classes\realestate\shell\open\command"))
                    return k != null && !string.IsNullOrWhiteSpace(k.GetValue("") as string);
            }
            catch { return false; }
        }

        private bool RealEstateButtonAllowed()
        {
            return RealEstateRegistered();
        }

        // script flags for the real-estate page button
        private string RealEstateFlagJs()
        {
            // The tip goes into a single-quoted JS literal, so backslashes are doubled before
            // quotes are escaped. Doing it in the other order would double the new escapes. The
            // script sets three globals: the button flag, the tip, and the second text through
            // JsQuote.
            string noTip = TelmeTor.Services.L.T("سجلات RealEstate").Replace("\\", "\\\\").Replace("'", "\\'");
            return "window.__aspRE=" + (RealEstateButtonAllowed() ? "true" : "false") + ";" +
                   "window.__aspRETip='" + noTip + "';" +
                   "window.__aspRENone=" + JsQuote(TelmeTor.Services.L.T("لا يوجد سجل")) + ";";
        }
    }
}
