/*
 * Turns command-line arguments into actions in the main window, links WhatsApp chats to the right
 * WhatsApp service, and holds the restart, layout-logging and license-banner helpers.
 * HandleExternalCommand reads the flags. It then either finishes an account sign-in, blocks
 * browser links on the free license, queues the command while the app is locked or gated, or opens
 * a chat or service. A chat request normalizes the phone number and picks a WhatsApp service. It
 * then tries a wa.me link click inside the loaded page and falls back to a full navigation that
 * _pendingNav holds until the view's page is ready. License banners are built once, and then a
 * timer and account changes drive CheckLicense.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using TelmeTor.Controls;
using TelmeTor.Forms;
using TelmeTor.Models;
using TelmeTor.Services;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace TelmeTor
{
    public partial class MainForm
    {
        /// <summary>Handles command-line arguments given at startup or forwarded from a second instance: browser links, WhatsApp chats, services to show and account sign-in redirects.</summary>
        public void HandleExternalCommand(string[] args, bool fromStartup)
        {
            args = args ?? new string[0];
            // A --url value replaces the whole argument list with what UrlProtocol.ToCommandArgs
            // produces, so every flag read after this line comes from the link rather than the
            // original command line.
            string url = ValueAfter(args, "--url");
            if (url != null) { args = UrlProtocol.ToCommandArgs(url); }
            string phone = ValueAfter(args, "--whatsapp");
            if (url != null && phone != null)
            {
                // Only a link that carries a --whatsapp number records the time of the last
                // browser link, and a failed save is ignored so the command still runs.
                _settings.LastBrowserLinkTicks = DateTime.Now.Ticks;
                try { SettingsStore.Save(_settings); } catch { }
            }
            string text = ValueAfter(args, "--text");
            string svcName = ValueAfter(args, "--service");
            string authState = ValueAfter(args, "--auth-state");
            // Sign-in redirects are handled before the license check and the lock check, so an
            // account can be completed even on the free license or while the window is locked.
            if (authState != null)
            {
                BringToFrontFromOtherInstance();
                CompleteAccountSignIn(ValueAfter(args, "--auth-code"), authState, ValueAfter(args, "--auth-error"));
                return;
            }
            // License: browser links only work while the license isn't free.
            if (url != null && LicenseManager.IsFree)
            {
                BringToFrontFromOtherInstance();
                AppLog.Info("License: browser link blocked (free)");
                BeginInvoke(new Action(() => UpgradeForm.ShowFor(this, L.T("فتح المحادثات من المتصفح غير متوفر في الرخصة المجانية."))));
                return;
            }
            // Only a phone number, a service name or an explicit --show counts as a visible
            // action. At startup, any other argument set is dropped without bringing the window
            // forward.
            bool visibleAction = phone != null || svcName != null || args.Any(a => string.Equals(a, "--show", StringComparison.OrdinalIgnoreCase));
            if (fromStartup && !visibleAction) return;
            if (!fromStartup || visibleAction) BringToFrontFromOtherInstance();
            // While the app is locked or the sign-in gate is up, the whole argument array is kept
            // for later, and a newer command overwrites an older pending one.
            if (_locked) { _pendingExternalCommand = args; return; }
            if (SignInGateVisible) { _pendingExternalCommand = args; return; }
            // A phone number wins over a service name when both are given, and --from is passed
            // along so the matching sender line can be chosen.
            if (phone != null) OpenWhatsAppChat(phone, text, ValueAfter(args, "--from"));
            else if (svcName != null) OpenServiceByName(svcName);
        }

        /// <summary>Match the WhatsApp service whose name holds the "from" number, by suffix in either direction so a configured phone missing its country code still matches. Returns a service only when exactly one matches.</summary>
        private static ServiceItem MatchWhatsAppByNumber(List<ServiceItem> list, string from)
        {
            // Keeps only ASCII digits after NormalizeDigits, so "+212 612-345678" becomes
            // "212612345678". Fewer than three digits gives no match at all.
            string fd = new string(UnreadParser.NormalizeDigits(from ?? "").Where(c => c >= '0' && c <= '9').ToArray());
            if (fd.Length < 3) return null;
            // The tail is the last nine digits, for example "612345678" from "212612345678". A
            // shorter number is used whole.
            string tail = fd.Length > 9 ? fd.Substring(fd.Length - 9) : fd;
            var matches = list.Where(s =>
            {
                string d = new string(UnreadParser.NormalizeDigits(s.Name ?? "").Where(c => c >= '0' && c <= '9').ToArray());
                if (d.Length < 3) return false;
                // With fd "212612345678", the name "WA 612345678" matches because fd ends with its
                // digits, and "WA 0612345678" matches because its digits end with the tail.
                return fd.EndsWith(d) || d.EndsWith(tail);
            }).ToList();
            // Zero or several matches both give null, and the caller then falls back to the first
            // service or the picker.
            return matches.Count == 1 ? matches[0] : null;
        }

        /// <summary>
        /// Completes a browser account sign-in once its redirect arrives. This is
        /// intentionally not tied to Settings being open: operators may click Login
        /// and close Settings while the browser sign-in is still in progress.
        /// </summary>
        private async void CompleteAccountSignIn(string code, string state, string error)
        {
            try
            {
                AccountService.Server = _settings.AccountServer;
                // The gate state is read before the await because the gate can close while the
                // sign-in call is still running.
                bool fromGate = SignInGateVisible;
                await AccountService.CompleteSignInAsync(code, state, error);
                // The sign-in gate stays the foreground UI while its own flow finishes.
                if (IsDisposed || _locked || fromGate || SignInGateVisible)
                    return;
                // An open Settings window already shows the account result.
                if (Application.OpenForms.OfType<SettingsForm>().Any())
                    return;
                // Opens Settings on the account page only when neither the gate nor an open
                // Settings window already shows the result.
                OpenSettingsAt("الحساب");
            }
            catch (Exception ex)
            {
                // Any failure, including one from the sign-in call, is logged and swallowed
                // because this async void method has no caller to report to.
                AppLog.Error("CompleteAccountSignIn", ex);
            }
        }

        private static string ValueAfter(string[] args, string flag)
        {
            // The loop stops one short of the end, so a flag given as the last argument has no
            // value and yields null. The first match wins, and the flag is compared
            // case-insensitively.
            for (int i = 0; i < args.Length - 1; i++)
                if (string.Equals(args[i], flag, StringComparison.OrdinalIgnoreCase)) return args[i + 1];
            return null;
        }

        /// <summary>Normalize a raw phone number to international digits: a leading "00" is stripped, the configured prefix rules apply next (longest matching rule wins), then a leading "0" or a short number gets the default country code.</summary>
        private string NormalizePhone(string phone)
        {
            string digits = new string(UnreadParser.NormalizeDigits(phone ?? "").Where(c => c >= '0' && c <= '9').ToArray());
            if (digits.Length == 0) return digits;
            // A "00" international prefix is removed and the rest is returned as is, with no rules
            // applied, so "0033612345678" becomes "33612345678".
            if (digits.StartsWith("00")) return digits.Substring(2);
            string def = (_settings.DefaultCountryCode ?? "");
            // Longer rule keys are tried first, so "00" would beat "0". With rules "88=216,0=212",
            // "0612345678" becomes "212612345678" because a rule key starting with "0" drops that
            // zero, while "88123456" becomes "2168812345" plus the rest, keeping the "88".
            foreach (var rule in ParsePrefixRules(_settings.PhonePrefixRules).OrderByDescending(r => r.Key.Length))
            {
                if (!digits.StartsWith(rule.Key)) continue;
                return rule.Key.StartsWith("0") ? rule.Value + digits.Substring(1) : rule.Value + digits;
            }
            // This line is reached only when no rule matched. The leading trunk zero is then
            // swapped for the default country code, and an empty code just drops the zero.
            if (digits.StartsWith("0")) return def + digits.Substring(1);
            // A number of nine digits or fewer is taken as local and prefixed, unless it already
            // starts with the default code. With code "212", "612345678" becomes "212612345678".
            if (digits.Length <= 9 && def.Length > 0 && !digits.StartsWith(def)) return def + digits;
            return digits;
        }

        /// <summary>Parse "88=216,0=212,33=212" into {"88"->"216","0"->"212","33"->"212"}, ignoring any entry that doesn't parse cleanly.</summary>
        private static List<KeyValuePair<string, string>> ParsePrefixRules(string rules)
        {
            var list = new List<KeyValuePair<string, string>>();
            // Entries may be separated by commas, semicolons or newlines, and empty pieces are
            // skipped.
            foreach (var part in (rules ?? "").Split(new char[] { ',', ';', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var kv = part.Split('=');
                // An entry with no "=" or with more than one is skipped, as is any side that has
                // no digits left after non-digits are stripped.
                if (kv.Length != 2) continue;
                string local = new string(kv[0].Where(char.IsDigit).ToArray());
                string to = new string(kv[1].Where(char.IsDigit).ToArray());
                if (local.Length == 0 || to.Length == 0) continue;
                list.Add(new KeyValuePair<string, string>(local, to));
            }
            return list;
        }

        private void OpenWhatsAppChat(string phone, string text, string from = null)
        {
            // Only allowed WhatsApp services are candidates, sorted by Order, so list[0] is the
            // default target.
            var list = _services.Where(s => IsServiceAllowed(s) && s.IsWhatsApp()).OrderBy(s => s.Order).ToList();
            if (list.Count == 0)
            {
                MessageBox.Show(this, L.T("واتساب غير متاح على هذا الجهاز."), "TelmeTor",
                    MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1, L.MsgOptions); return;
            }
            string digits = NormalizePhone(phone);
            // The check runs on the normalized digits, so a country code added by NormalizePhone
            // counts toward the six-digit minimum.
            if (digits.Length < 6)
            {
                MessageBox.Show(this, L.F("رقم الهاتف غير صالح: {0}", phone), "TelmeTor",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1, L.MsgOptions); return;
            }
            var target = list[0];
            var owned = MatchWhatsAppByNumber(list, from);
            if (owned != null)
                target = owned;   // the command named the sending line's own number
            else if (list.Count > 1)
            {
                // The picker appears only when no sender line was matched and more than one
                // WhatsApp service exists. Cancelling aborts the whole command.
                using (var picker = new WhatsAppPickerForm(list, "+" + digits))
                {
                    if (picker.ShowDialog(this) != DialogResult.OK || picker.SelectedServiceId == null) return;
                    // If the picked id is no longer in the list, the first service is used
                    // instead.
                    target = list.FirstOrDefault(s => s.Id == picker.SelectedServiceId) ?? list[0];
                }
            }
            // This web.whatsapp.com address is used only as the fallback when the in-place attempt
            // cannot run or shows no effect.
            string url = "https://web.whatsapp.com/send?phone=" + digits + (string.IsNullOrEmpty(text) ? "" : "&text=" + Uri.EscapeDataString(text));
            ShowServiceEvenIfOtherWorkspace(target.Id);
            OpenChatInPlace(target.Id, digits, text, url);
        }

        /// <summary>
        /// Opens the chat inside the already-loaded WhatsApp page instead of reloading it:
        /// injects an anchor for wa.me/PHONE?text=... and clicks it. If the chat header is
        /// unchanged after 3s and no popup appeared, navigates to the fallback URL instead.
        /// </summary>
        private async void OpenChatInPlace(string serviceId, string digits, string text, string fallbackUrl)
        {
            WebView2 view;
            // A view that does not exist yet or has no CoreWebView2 cannot run scripts, so the
            // fallback navigation is queued for when it is ready.
            if (!_views.TryGetValue(serviceId, out view) || view.CoreWebView2 == null)
            {
                NavigateWhenReady(serviceId, fallbackUrl);
                return;
            }
            string href = "https://wa.me/" + digits + (string.IsNullOrEmpty(text) ? "" : "?text=" + Uri.EscapeDataString(text));
            // The script returns 'notready' until both the app root and the chat list exist.
            // Otherwise it saves the current chat header text on window.__ixleraBefore, clicks a
            // hidden target=_blank anchor and removes the anchor after 1.5s.
            string script = "(function(href){"
                + "var app=document.querySelector('#app'), side=document.querySelector('#side, #pane-side');"
                + "if(!app||!side) return 'notready';"
                + "var h=document.querySelector('#main header'); window.__ixleraBefore=h?h.innerText:'';"
                + "var a=document.createElement('a'); a.href=href; a.target='_blank'; a.rel='noopener noreferrer'; a.style.display='none';"
                + "(document.querySelector('#main')||side).appendChild(a); a.click();"
                + "setTimeout(function(){a.remove();},1500); "
                + "return 'clicked';})(" + JsString(href) + ")";
            string clicked;
            try
            {
                // The five-second window is opened before the script runs so the new-window
                // request caused by the click is already recognized by IsInPlaceChatLink.
                _inPlaceChatUntil[serviceId] = DateTime.Now.AddSeconds(5);
                clicked = await view.CoreWebView2.ExecuteScriptAsync(script);
            }
            catch (Exception ex) { AppLog.Error("OpenChatInPlace", ex); clicked = null; }
            // ExecuteScriptAsync returns its result JSON-encoded, so a success is the quoted
            // string. 'notready', any other value or an exception all fall back to navigation.
            if (clicked != "\"clicked\"")
            {
                NavigateWhenReady(serviceId, fallbackUrl);
                return;
            }
            await Task.Delay(3000);
            // The view may have been closed during the wait, and then nothing more is done.
            if (view.IsDisposed || view.CoreWebView2 == null) return;
            string after;
            try { after = await view.CoreWebView2.ExecuteScriptAsync("(function(){if(document.querySelector('[data-animate-modal-popup=\"true\"]')) return 'popup';var h=document.querySelector('#main header'); var now=h?h.innerText:'';return (now && now!==(window.__ixleraBefore||'')) ? 'changed' : 'same';})()"); }
            catch { after = null; }
            // The attempt counts as working if the header text changed or a modal popup appeared.
            // An empty header, an unchanged header or a script failure reloads the page with the
            // fallback URL.
            if (after != "\"changed\"" && after != "\"popup\"")
            {
                AppLog.Info("OpenChatInPlace: no change, reloading with " + fallbackUrl);
                NavigateWhenReady(serviceId, fallbackUrl);
            }
        }

        /// <summary>True if this uri is a wa.me or api.whatsapp.com/send chat link arriving within the in-place chat click's 5s window.</summary>
        private bool IsInPlaceChatLink(string serviceId, string uri)
        {
            DateTime until;
            // Once the five seconds have passed, or if no click was made for this service, every
            // link is treated as ordinary.
            if (string.IsNullOrEmpty(uri) || !_inPlaceChatUntil.TryGetValue(serviceId, out until) || DateTime.Now > until) return false;
            return uri.IndexOf("wa.me/", StringComparison.OrdinalIgnoreCase) >= 0
                || uri.IndexOf("api.whatsapp.com/send", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private void OpenServiceByName(string nameOrId)
        {
            // Takes the first allowed service in list order whose Id matches exactly or whose Name
            // matches without regard to case. An unknown name does nothing.
            var s = _services.FirstOrDefault(x => IsServiceAllowed(x) && (x.Id == nameOrId || string.Equals(x.Name, nameOrId, StringComparison.CurrentCultureIgnoreCase)));
            if (s != null) ShowServiceEvenIfOtherWorkspace(s.Id);
        }

        /// <summary>
        /// Bring a service into view even when it belongs to a workspace the user isn't
        /// currently looking at, switching the active workspace to the service's own first.
        /// </summary>
        private void ShowServiceEvenIfOtherWorkspace(string serviceId)
        {
            var svc = _services.FirstOrDefault(x => x.Id == serviceId);
            if (svc == null) return;
            if (!IsInActiveWorkspace(svc))
            {
                // Switching the workspace is saved and the sidebar and workspace bar are rebuilt
                // before SelectService, so the selection happens in the service's own workspace.
                _settings.ActiveWorkspaceId = svc.WorkspaceId;
                SaveSettings();
                BuildSidebar();
                UpdateWorkspaceBar();
            }
            SelectService(serviceId);
        }

        private void NavigateWhenReady(string serviceId, string url)
        {
            WebView2 cached;
            if (_views.TryGetValue(serviceId, out cached) && cached.CoreWebView2 != null) { cached.CoreWebView2.Navigate(url); return; }
            // Only one pending URL is kept per service, so a later request replaces an earlier one
            // that has not been used yet.
            _pendingNav[serviceId] = url;
        }

        private void AttachPendingNavigation(WebView2 view, string serviceId)
        {
            view.CoreWebView2.NavigationCompleted += (s, e) =>
            {
                string url;
                if (!_pendingNav.TryGetValue(serviceId, out url)) return;
                // The entry is removed before navigating so that the completion of that same
                // navigation does not trigger it again.
                _pendingNav.Remove(serviceId);
                if (!view.IsDisposed && view.CoreWebView2 != null) view.CoreWebView2.Navigate(url);
            };
        }

        // A language change takes effect only after a restart.
        private void PromptLanguageRestartIfChanged()
        {
            string newLang = L.Normalize(_settings.Language);
            if (newLang == L.Code) return;
            // Recording the language here keeps NotifyLanguageChangedByTeam from announcing the
            // same language again.
            _languageNoticeFor = newLang;
            if (MessageBox.Show(this,
                    L.F(
                    "تغيير اللغة إلى {0} يحتاج إعادة تشغيل TelmeTor. الجلسات تبقى كما هي.\n\nإعادة التشغيل الآن؟",
                    L.Info(newLang).NativeName),
                    "TelmeTor",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1, L.MsgOptions) == DialogResult.Yes)
                RestartApp();
        }

        /// <summary>While remote settings are being applied, tells the user once per language that the team changed the UI language and that it applies after a restart.</summary>
        private void NotifyLanguageChangedByTeam()
        {
            if (!_applyingRemote) return;
            string newLang = L.Normalize(_settings.Language);
            // The notice is skipped when the language is already in use or was already announced,
            // which is what limits it to once per language.
            if (newLang == L.Code || newLang == _languageNoticeFor) return;
            _languageNoticeFor = newLang;
            // The tip key includes the current ticks, so it is unique on every call, and repeat
            // suppression relies on _languageNoticeFor.
            ShowTipOnce(
                "language-" + newLang + "-" + DateTime.Now.Ticks,
                L.F("غيّر الفريق لغة TelmeTor إلى {0}. تُطبَّق اللغة الجديدة عند إعادة تشغيل البرنامج.", L.Info(newLang).NativeName));
        }

        private void RestartApp()
        {
            try
            {
                // A hidden window passes --hidden so the new process also starts hidden.
                string args = "--restart" + (Visible ? "" : " --hidden");
                Process.Start(new ProcessStartInfo(Application.ExecutablePath, args) { UseShellExecute = false });
            }
            catch (Exception ex)
            {
                AppLog.Error("RestartApp", ex);
                return;   // failed to relaunch: don't exit out from under the user
            }
            // _exiting is set only after the new process has started, so this form's closing runs
            // as a real exit.
            _exiting = true;
            if (CloseOtherForms(true))
            {
                // Defer so the caller's own event handling finishes first.
                BeginInvoke(new Action(() => Close()));
                return;
            }
            Close();
        }

        private void SetupLayoutDiag()
        {
            // Layout logging runs only when DiagLayout is set. The first entry is written ten
            // seconds after setup.
            if (!DiagLayout) return;
            _diagTimer = new Timer { Interval = 10000 };
            _diagTimer.Tick += (s, e) => { _diagTimer.Stop(); WriteLayoutDiag(); };
            _diagTimer.Start();
            Resize += (s, e) =>
            {
                if (WindowState == FormWindowState.Minimized) return;
                // Each resize restarts a one-second countdown, so a burst of resizes writes one
                // entry a second after the last one. Tick stops the timer, so each pause gives
                // only one entry.
                _diagTimer.Stop(); _diagTimer.Interval = 1000; _diagTimer.Start();
            };
        }

        /// <summary>
        /// Formats a rectangle as "x,y widthxheight", for example "10,20 800x600". The DIAGRECT
        /// overload derives width and height from the right and bottom edges.
        /// </summary>
        private static string R(Rectangle r) { return r.X + "," + r.Y + " " + r.Width + "x" + r.Height; }
        private static string R(DIAGRECT r) { return r.Left + "," + r.Top + " " + (r.Right - r.Left) + "x" + (r.Bottom - r.Top); }
        private static string Scr(Control c)
        {
            // Gives "-" for a missing control and "?" if the screen mapping throws, so one bad
            // control cannot stop the log line.
            try { return c == null ? "-" : R(c.RectangleToScreen(c.ClientRectangle)) + (c.Visible ? "" : " hidden"); }
            catch { return "?"; }
        }

        private async void WriteLayoutDiag()
        {
            try
            {
                var sb = new System.Text.StringBuilder("LayoutDiag: ");
                DIAGRECT wr; GetWindowRect(Handle, out wr);
                sb.Append("state=" + WindowState + " dpi=" + DeviceDpi + " window=" + R(wr) + " client=" + Scr(this));
                sb.Append(" | titleBar=" + Scr(_titleBar) + " sidebar=" + Scr(panelSidebar) + " content=" + Scr(panelContent));
                sb.Append(" | order=");
                // Lists the form's direct children by index with their Dock value, marking hidden
                // ones with "(h)", which shows the docking order.
                for (int i = 0; i < Controls.Count; i++) sb.Append(i + ":" + Controls[i].GetType().Name + "/" + Controls[i].Dock + (Controls[i].Visible ? "" : "(h)") + " ");

                Microsoft.Web.WebView2.WinForms.WebView2 view = null;
                if (_activeId != null) _views.TryGetValue(_activeId, out view);
                if (view != null)
                {
                    sb.Append("| view=" + Scr(view) + " rtl=" + view.RightToLeft + " zoom=" + view.ZoomFactor);
                    var kids = new System.Collections.Generic.List<string>();
                    // EnumChildWindows also visits nested descendants. The callback stops the walk
                    // once eight windows have been recorded.
                    EnumChildWindows(view.Handle, (h, l) =>
                    {
                        var cls = new StringBuilder(64); GetClassName(h, cls, 64);
                        DIAGRECT r; GetWindowRect(h, out r);
                        kids.Add(cls + (GetParent(h) == view.Handle ? "" : "*") + "=" + R(r) + (IsWindowVisible(h) ? "" : "(h)"));
                        return kids.Count < 8;
                    }, IntPtr.Zero);
                    // Children whose parent isn't the view itself are marked "*".
                    sb.Append(" hwnds=[" + string.Join("; ", kids) + "]");
                    if (view.CoreWebView2 != null)
                    {
                        // The page metrics come back as a JSON-encoded string and are appended as
                        // is.
                        string page = await view.CoreWebView2.ExecuteScriptAsync(
                            "innerWidth+'x'+innerHeight+' dpr='+devicePixelRatio+' scrollX='+scrollX+' docW='+document.documentElement.scrollWidth+' dir='+document.documentElement.dir");
                        sb.Append(" page=" + page);
                    }
                }
                AppLog.Info(sb.ToString());
            }
            catch (Exception ex) { AppLog.Error("LayoutDiag", ex); }
        }

        private void CreateLicenseUi()
        {
            // Both banners start hidden and dock to the top. CheckLicense and UpdateKeepBanner
            // decide when they appear.
            _licBanner = new Panel
            {
                Dock = DockStyle.Top,
                Height = DpiHelper.S(40),
                Visible = false,
                RightToLeft = L.RightToLeft,
            };
            _licLabel = new Label
            {
                Dock = DockStyle.Fill,
                TextAlign = System.Drawing.ContentAlignment.MiddleRight,
                Padding = new Padding(0, 0, 12, 0),
                UseMnemonic = false,
            };
            _licBuy = new Button
            {
                Text = L.T("اشترك الآن"),
                Dock = DockStyle.Left,
                Width = DpiHelper.S(130),
                FlatStyle = FlatStyle.Flat,
            };
            _licLater = new Button
            {
                Text = L.T("لاحقاً"),
                Dock = DockStyle.Left,
                Width = DpiHelper.S(90),
                FlatStyle = FlatStyle.Flat,
            };
            _licBuy.FlatAppearance.BorderSize = 0;
            _licLater.FlatAppearance.BorderSize = 0;
            _licBuy.Click += (s, e) => LicenseManager.OpenPricing();
            _licLater.Click += (s, e) =>
            {
                _licBanner.Visible = false;
                // Dismissing the banner saves the step it was shown for, and a failed save still
                // hides it.
                _settings.LicenseReminderStep = _licBannerStep;
                try { SettingsStore.Save(_settings); } catch { }
            };
            _licBanner.Controls.Add(_licLabel);
            _licBanner.Controls.Add(_licLater);   // added first so Dock=Left lands nearest the buy button
            // _licBuy is added last, so it docks at the left edge, and the label fills the space
            // that remains.
            _licBanner.Controls.Add(_licBuy);
            Controls.Add(_licBanner);

            _keepBanner = new Panel
            {
                Dock = DockStyle.Top,
                Height = DpiHelper.S(40),
                Visible = false,
                RightToLeft = L.RightToLeft,
            };
            _keepLabel = new Label
            {
                Dock = DockStyle.Fill,
                TextAlign = System.Drawing.ContentAlignment.MiddleRight,
                Padding = new Padding(0, 0, 12, 0),
                UseMnemonic = false,
            };
            _keepChoose = new Button
            {
                Text = L.T("اختيار الخدمتين"),
                Dock = DockStyle.Left,
                Width = DpiHelper.S(140),
                FlatStyle = FlatStyle.Flat,
            };
            _keepBuy = new Button
            {
                Text = L.T("اشترك الآن"),
                Dock = DockStyle.Left,
                Width = DpiHelper.S(130),
                FlatStyle = FlatStyle.Flat,
            };
            _keepChoose.FlatAppearance.BorderSize = 0;
            _keepBuy.FlatAppearance.BorderSize = 0;
            _keepChoose.Click += (s, e) => ChooseKeptServices();
            _keepBuy.Click += (s, e) => LicenseManager.OpenPricing();
            _keepBanner.Controls.Add(_keepLabel);
            _keepBanner.Controls.Add(_keepChoose);
            // The same docking order applies here: the buy button lands at the left edge with the
            // choose button beside it.
            _keepBanner.Controls.Add(_keepBuy);
            Controls.Add(_keepBanner);

            // An account change can bring in subscriptions: recheck right away
            // instead of waiting for the next periodic check.
            AccountService.Changed += () =>
            {
                // BeginInvoke needs a window handle, so the event is ignored before the handle
                // exists or after disposal. The catch covers the form closing between the check
                // and the call.
                if (IsDisposed || !IsHandleCreated) return;
                try { BeginInvoke(new Action(CheckLicense)); } catch { }
            };

            _licTimer = new Timer { Interval = 8000 };
            // The first license check runs eight seconds after start, and every later one runs
            // every 3600000 ms, that is one hour.
            _licTimer.Tick += (s, e) => { _licTimer.Interval = 3600000; CheckLicense(); };
            _licTimer.Start();
        }

        private void ApplyLicenseBannerTheme(Theme t)
        {
            // Does nothing until CreateLicenseUi has built the banners.
            if (_licBanner == null) return;
            _licBanner.BackColor = t.IsDark ? Color.FromArgb(0x78, 0x53, 0x09) : Color.FromArgb(0xFE, 0xF3, 0xC7);
            _licLabel.ForeColor = t.IsDark ? Color.White : Color.FromArgb(0x78, 0x35, 0x0F);
            _licLabel.BackColor = _licBanner.BackColor;
            foreach (var b in new[] { _licBuy, _licLater })
            {
                b.BackColor = t.IsDark ? Color.FromArgb(0x92, 0x64, 0x0E) : Color.FromArgb(0xFD, 0xE6, 0x8A);
                b.ForeColor = _licLabel.ForeColor;
            }
            _licBuy.Font = new Font(_licBuy.Font, FontStyle.Bold);
            if (_keepBanner != null)
            {
                // The keep banner copies colors that were just set on the license banner and its
                // buy button, so this block has to stay after the loop above.
                _keepBanner.BackColor = _licBanner.BackColor;
                _keepLabel.ForeColor = _licLabel.ForeColor;
                _keepLabel.BackColor = _keepBanner.BackColor;
                foreach (var b in new[] { _keepChoose, _keepBuy })
                {
                    b.BackColor = _licBuy.BackColor;
                    b.ForeColor = _licLabel.ForeColor;
                }
                _keepChoose.Font = new Font(_keepChoose.Font, FontStyle.Bold);
            }
        }

        private void UpdateKeepBanner()
        {
            if (_keepBanner == null || IsDisposed) return;
            try
            {
                var svc = _services == null ? null : _services.FirstOrDefault(x => x.Id == _activeId);
                // The keep banner concerns only the active service. It shows while that service is
                // over the free limit and grace days remain, and hides at zero days.
                bool show = svc != null
                    && LicenseManager.IsOverLimit(svc, _services, _settings)
                    && LicenseManager.GraceDaysLeft(_settings) > 0;
                if (show)
                {
                    int left = LicenseManager.GraceDaysLeft(_settings);
                    // The label text is refreshed only when the banner is shown.
                    _keepLabel.Text = L.F("الرخصة المجانية: هذه الخدمة ستتوقف بعد {0} يوماً — اختر خدمتين للاحتفاظ بهما.", left);
                }
                _keepBanner.Visible = show;
            }
            catch (Exception ex) { AppLog.Error("UpdateKeepBanner", ex); }
        }

        private void ChooseKeptServices()
        {
            if (_locked) return;
            using (var dlg = new KeepServicesForm(
                _services.Where(x => _settings.HiddenServiceIds == null || !_settings.HiddenServiceIds.Contains(x.Id)).ToList(),
                LicenseManager.KeptServiceIds(_services, _settings),
                LicenseManager.GraceDaysLeft(_settings)))
            {
                // Cancel or a null result leaves the settings unchanged and skips the license
                // recheck.
                if (dlg.ShowDialog(this) != DialogResult.OK || dlg.Result == null) return;
                _settings.LicenseKeepServiceIds = dlg.Result;
                try { SettingsStore.Save(_settings); } catch { }
                AppLog.Info("License: kept services = " + string.Join(",", dlg.Result));
            }
            // The license is checked again only after a new selection has been saved, so the
            // banners reflect the chosen services.
            CheckLicense();
        }
    }
}
