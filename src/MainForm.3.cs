/*
 * Gives the main window its button glyphs, service icons, tray icon, close behaviour, lock screen
 * and raise-to-front behaviour. Button glyphs are centred either by padding the button or by
 * moving the text into a per-button dictionary and painting it on Paint; both paths find where the
 * glyph's ink lands by rendering it onto a black bitmap, and cache that per text and font. Service
 * icons come from the page's icon links, then a larger site icon for preset services, then the
 * WebView2 favicon; the first step that yields a saved path wins. After any icon change the
 * service list is saved and the sidebar button reloads. Locking hides the sidebar and content
 * behind a lock panel, records that state in the saved settings, and blocks shortcuts until the
 * password verifies.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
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
    public partial class MainForm : Form
    {
        #region خدمة الأيقونات

        // Pads the button so the inked part of its glyph sits in the middle of the button.
        private void CenterButtonGlyph(Button b)
        {
            // Any failure below is swallowed, so a button whose glyph cannot be measured simply
            // keeps its current padding.
            if (b == null) return;
            try
            {
                // The handler is attached only the first time a button is seen (_glyphWatched.Add
                // returns false afterwards), so later text changes re-centre the glyph without
                // stacking duplicate handlers.
                if (_glyphWatched.Add(b)) b.TextChanged += (s, e) => CenterButtonGlyph(b);
                string text = b.Text;
                if (string.IsNullOrEmpty(text)) { b.Padding = Padding.Empty; return; }

                // The offset depends only on the text and the font, so it is cached under both and
                // reused across buttons and resizes.
                string key = text + "|" + b.Font.Name + "|" + b.Font.Size + "|" + b.Font.Style;
                Point off;
                if (!_glyphOffsets.TryGetValue(key, out off))
                {
                    const TextFormatFlags mfmt = TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix |
                                                 TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter;
                    Size m = TextRenderer.MeasureText(text, b.Font, Size.Empty, mfmt);
                    // An 8 pixel margin around the measured size keeps overhanging ink inside the
                    // scratch bitmap.
                    int gw = m.Width + 8, gh = m.Height + 8;
                    off = Point.Empty;
                    using (var bmp = new Bitmap(gw, gh))
                    {
                        using (var g = Graphics.FromImage(bmp))
                        {
                            g.Clear(Color.Black);
                            TextRenderer.DrawText(g, text, b.Font,
                                new Rectangle(0, 0, gw, gh), Color.White, Color.Black, mfmt);
                        }
                        int left = gw, right = -1, top = gh, bottom = -1;
                        for (int y = 0; y < gh; y++)
                            for (int x = 0; x < gw; x++)
                            {
                                Color p = bmp.GetPixel(x, y);
                                // A pixel counts as ink only when its R+G+B sum exceeds 150, so
                                // faint anti-aliased fringe pixels do not widen the box.
                                if (p.R + p.G + p.B <= 150) continue;
                                if (x < left) left = x;
                                if (x > right) right = x;
                                if (y < top) top = y;
                                if (y > bottom) bottom = y;
                            }
                        // When no pixel is bright enough (right stays -1) the offset is zero.
                        // Otherwise it is the ink box centre minus the bitmap centre: with gw 40
                        // and ink from x 10 to 25, (10+25+1)/2 - 20 = -2, so the ink sits 2 pixels
                        // left of centre.
                        off = right < 0
                            ? Point.Empty
                            : new Point((int)Math.Round((left + right + 1) / 2.0 - gw / 2.0),
                                        (int)Math.Round((top + bottom + 1) / 2.0 - gh / 2.0));
                    }
                    _glyphOffsets[key] = off;
                }

                // Do not let a bad glyph measurement steal the control.
                int limit = Math.Max(1, Math.Min(b.Width, b.Height) / 4);
                // The offset is clamped to a quarter of the button's smaller side, at least 1: on
                // a 40x30 button the limit is 7, so a measured -12 is treated as -7.
                int mx = Math.Max(-limit, Math.Min(limit, off.X));
                int my = Math.Max(-limit, Math.Min(limit, off.Y));
                // Padding twice the offset on the opposite side moves the centred text by the
                // offset: for mx = -2 the left padding becomes 4, which shifts the text 2 pixels
                // right and cancels the ink's lean.
                var want = new Padding(mx < 0 ? -2 * mx : 0, my < 0 ? -2 * my : 0,
                                       mx > 0 ? 2 * mx : 0, my > 0 ? 2 * my : 0);
                // Padding is assigned only on change, to avoid a layout pass when nothing moved.
                if (b.Padding != want) b.Padding = want;
            }
            catch { }
        }

        // Moves the glyph out of the button's own Text and paints it centred on its ink.
        private void OwnerDrawGlyph(Button b)
        {
            if (b == null) return;
            // The glyph store and both handlers are set up once per button; later calls only
            // re-take the text and repaint.
            if (!_ownGlyphs.ContainsKey(b))
            {
                _ownGlyphs[b] = b.Text ?? "";
                // Padding is cleared because PaintGlyph centres on the full button rectangle and
                // does the ink correction itself.
                b.Padding = Padding.Empty;
                b.TextChanged += (s, e) => TakeGlyph(b);
                b.Paint += (s, e) => PaintGlyph(b, e.Graphics);
            }
            TakeGlyph(b);
            b.Invalidate();
        }

        private void TakeGlyph(Button b)
        {
            // Clearing Text below raises TextChanged, which calls back here; the _takingGlyph flag
            // and the empty-text check stop that re-entry from overwriting the stored glyph with
            // an empty string.
            if (_takingGlyph || string.IsNullOrEmpty(b.Text)) return;
            _takingGlyph = true;
            try
            {
                _ownGlyphs[b] = b.Text;
                // The glyph is kept as the accessible name when none was set, so screen readers
                // still have a label after the visible text is blanked.
                if (string.IsNullOrEmpty(b.AccessibleName)) b.AccessibleName = b.Text;
                b.Text = "";
                b.Invalidate();
            }
            finally
            {
                _takingGlyph = false;
            }
        }

        private void PaintGlyph(Button b, Graphics g)
        {
            string glyph;
            // Buttons never registered through OwnerDrawGlyph, or with an empty stored glyph, are
            // left to their normal painting.
            if (!_ownGlyphs.TryGetValue(b, out glyph) || string.IsNullOrEmpty(glyph)) return;
            try
            {
                const TextFormatFlags fmt = TextFormatFlags.HorizontalCenter | TextFormatFlags.NoClipping |
                                            TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine |
                                            TextFormatFlags.VerticalCenter;
                Font font = b.Font;
                Size m = TextRenderer.MeasureText(glyph, font, Size.Empty, fmt);
                // The drawing box is twice the measured size plus 16 and drawn with NoClipping, so
                // glyphs whose ink overhangs their measured bounds still land fully inside it.
                int w = m.Width * 2 + 16;
                int h = m.Height * 2 + 16;
                // Because w and h come only from the glyph and the font, InkOffset's cache key
                // (glyph and font) also fixes the box size it was measured in.
                Point ink = InkOffset(glyph, font, w, h);
                // The box is centred on the button and then moved back by the ink offset: an ink
                // offset of (3, -1) shifts the box 3 left and 1 down so the visible ink is
                // centred.
                var rect = new Rectangle((b.Width - w) / 2 - ink.X, (b.Height - h) / 2 - ink.Y, w, h);
                // Disabled buttons use the system grey text colour whatever their per-button
                // colour is.
                Color color = b.Enabled ? GlyphColor(b) : SystemColors.GrayText;
                TextRenderer.DrawText(g, glyph, font, rect, color, fmt);
            }
            catch { }
        }

        private Color GlyphColor(Button b)
        {
            // With no current theme the dark variant is chosen.
            bool dark = ThemeManager.Current == null || ThemeManager.Current.IsDark;
            // Each colour is given as a 24-bit RGB value with a dark and a light variant, and
            // alpha is forced to 255 since FromArgb on an int alone would give a transparent
            // colour.
            Func<int, int, Color> pick = (d, l) => Color.FromArgb(255, Color.FromArgb(dark ? d : l));
            if (b == btnAdd) return pick(0x22C55E, 0x16A34A);
            if (b == btnFocus) return pick(0xF59E0B, 0xD97706);
            if (b == btnQuickReply) return pick(0x60A5FA, 0x2563EB);
            if (b == btnTheme) return pick(0xC084FC, 0x9333EA);
            if (b == btnSettings) return pick(0x94A3B8, 0x64748B);
            // Buttons other than the five listed keep their own ForeColor.
            return b.ForeColor;
        }

        // Offset of the drawn ink from the centre of a w x h box, cached per glyph and font.
        private Point InkOffset(string text, Font font, int w, int h)
        {
            string key = text + "|" + font.Name + "|" + font.Size + "|" + font.Style;
            Point off;
            // A cached result is returned without drawing; a zero offset is also cached, so glyphs
            // with no visible ink are not re-scanned.
            if (_inkOffsets.TryGetValue(key, out off)) return off;

            off = Point.Empty;
            using (var bmp = new Bitmap(w, h))
            {
                using (var g = Graphics.FromImage(bmp))
                {
                    g.Clear(Color.Black);
                    TextRenderer.DrawText(g, text, font, new Rectangle(0, 0, w, h), Color.White, Color.Black,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.NoClipping | TextFormatFlags.NoPrefix |
                        TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                }
                // Same ink scan as in CenterButtonGlyph: bright pixels bound the ink box and
                // (left+right+1)/2 minus half the width gives the horizontal offset, likewise
                // vertically.
                int left = w, right = -1, top = h, bottom = -1;
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                    {
                        Color p = bmp.GetPixel(x, y);
                        if (p.R + p.G + p.B <= 150) continue;
                        if (x < left) left = x;
                        if (x > right) right = x;
                        if (y < top) top = y;
                        if (y > bottom) bottom = y;
                    }
                if (right >= 0)
                    off = new Point((int)Math.Round((left + right + 1) / 2.0 - w / 2.0),
                                    (int)Math.Round((top + bottom + 1) / 2.0 - h / 2.0));
            }
            _inkOffsets[key] = off;
            return off;
        }

        private void ScaleBottomFont(Button b, int size, int fullSize)
        {
            float baseSize;
            // The first font size seen for a button is remembered as its base, so repeated scaling
            // always starts from that base rather than compounding on an already scaled font.
            if (!_bottomFontSizes.TryGetValue(b, out baseSize))
            {
                baseSize = b.Font.Size;
                _bottomFontSizes[b] = baseSize;
            }
            // The new size is base times size/fullSize, floored at 8: base 12 with size 30 of 40
            // gives 9, while base 10 with 20 of 40 would give 5 and becomes 8. fullSize of 0 is
            // treated as 1.
            float want = Math.Max(8f, baseSize * size / Math.Max(1, fullSize));
            // Changes under 0.1 point are ignored, so no new Font is created on every layout.
            if (Math.Abs(b.Font.Size - want) < 0.1f) return;

            Font old = b.Font;
            var font = new Font(old.FontFamily, want, old.Style);
            _bottomFonts.Add(font);
            b.Font = font;
            // Only fonts this method created are in _bottomFonts, so the button's original
            // designer font is replaced but never disposed here.
            if (_bottomFonts.Remove(old)) old.Dispose();
        }

        private async Task FetchIconAsync(WebView2 view, string serviceId, bool force)
        {
            var svc = _services.FirstOrDefault(x => x.Id == serviceId);
            // Nothing is fetched until the view's CoreWebView2 exists, since the scripts and the
            // favicon both come from it.
            if (svc == null || view == null || view.CoreWebView2 == null) return;
            // A user-chosen custom icon or a built-in icon takes precedence over any site icon.
            if (svc.CustomIcon) return;
            if (!string.IsNullOrEmpty(svc.BuiltInIcon)) return;
            if (!force && _iconFetched.Contains(serviceId)) return;
            // The id is marked before the first await, so a second call arriving while this one is
            // in flight is skipped unless forced.
            _iconFetched.Add(serviceId);

            bool customSvc = !AddServiceForm.IsPresetUrl(svc.Url);
            // For services not added from a preset, the script takes the page's non-SVG icon links
            // and keeps the one with the largest declared size; the -1 start lets an icon with no
            // sizes attribute win when it is the only one.
            const string customScript =
                "(function(){var best=null,bs=-1;var ls=document.querySelectorAll('link[rel~=\"icon\"]');for(var i=0;i<ls.length;i++){var l=ls[i],h=l.href;if(!h||/\\.svg(\\?|$)/i.test(h))continue;var sz=0,a=l.getAttribute('sizes');if(a){var m=a.match(/(\\d+)x(\\d+)/);if(m)sz=parseInt(m[1],10);}if(sz>bs){bs=sz;best=h;}}return best;})()";
            // For preset services apple-touch icons count too; an icon without sizes counts as 16,
            // an apple-touch icon without sizes as 180, and the best one is returned only when it
            // is at least 32, otherwise null.
            const string presetScript =
                "(function(){var best=null,bs=0;var ls=document.querySelectorAll('link[rel~=\"icon\"],link[rel=\"apple-touch-icon\"],link[rel=\"apple-touch-icon-precomposed\"]');for(var i=0;i<ls.length;i++){var l=ls[i],h=l.href;if(!h||/\\.svg(\\?|$)/i.test(h))continue;var sz=16,a=l.getAttribute('sizes');if(a){var m=a.match(/(\\d+)x(\\d+)/);if(m)sz=parseInt(m[1],10);}else if(/apple-touch/.test(l.rel))sz=180;if(sz>bs){bs=sz;best=h;}}return bs>=32?best:null;})()";

            byte[] data = null;
            try
            {
                // ExecuteScriptAsync returns the result as JSON, so a URL arrives as a quoted
                // string and a missing icon as the literal null.
                string json = await view.CoreWebView2.ExecuteScriptAsync(customSvc ? customScript : presetScript);
                if (!string.IsNullOrEmpty(json) && json != "null" && json.StartsWith("\""))
                {
                    // The surrounding quotes are cut off and JSON escapes such as \/ are undone
                    // before the URL is checked and downloaded.
                    string url = Regex.Unescape(json.Substring(1, json.Length - 2));
                    if (IconPickerForm.IsWebAddress(url))
                    using (var wc = new WebClient())
                    {
                        Task<byte[]> download = wc.DownloadDataTaskAsync(url);
                        // The download gets 10 seconds; on timeout it is cancelled and data stays
                        // null, which sends the flow to the fallbacks.
                        if (await Task.WhenAny(download, Task.Delay(10000)) == download)
                        {
                            data = await download;
                        }
                        else
                        {
                            wc.CancelAsync();
                            data = null;
                        }
                    }
                }
            }
            catch
            {
                data = null;
            }

            // The first attempt's bytes, possibly null, go to IconStore; a null path from any
            // SaveAutoIcon call moves on to the next source.
            string path = IconStore.SaveAutoIcon(serviceId, data);
            if (path == null && !customSvc)
            {
                // Only preset services try the larger site icon, looked up by the host of the page
                // currently shown in the view.
                byte[] large = await DownloadLargeSiteIconAsync(view.CoreWebView2.Source);
                if (large != null) path = IconStore.SaveAutoIcon(serviceId, large);
            }
            if (path == null)
            {
                try
                {
                    // Last resort is the favicon WebView2 itself holds for the page, requested as
                    // PNG; if none is returned, an empty array is passed on.
                    using (Stream fav = await view.CoreWebView2.GetFaviconAsync(CoreWebView2FaviconImageFormat.Png))
                    using (var ms = new MemoryStream())
                    {
                        if (fav != null) fav.CopyTo(ms);
                        path = IconStore.SaveAutoIcon(serviceId, ms.ToArray());
                    }
                }
                catch
                {
                    path = null;
                }
            }
            if (path == null) return;

            // The service is looked up again because the list can change during the awaits
            // (EditService replaces entries) and the user may have chosen a custom icon meanwhile.
            svc = _services.FirstOrDefault(x => x.Id == serviceId);
            if (svc == null || svc.CustomIcon) return;
            svc.IconPath = path;
            SaveServices();
            ServiceButton btn;
            if (_buttons.TryGetValue(serviceId, out btn)) btn.ReloadIcon();
        }

        private static async Task<byte[]> DownloadLargeSiteIconAsync(string pageUrl)
        {
            try
            {
                Uri uri;
                if (!Uri.TryCreate(pageUrl, UriKind.Absolute, out uri) || string.IsNullOrEmpty(uri.Host)) return null;
                // The page host is escaped into a query to the public Google favicon service,
                // asking for a 256 pixel icon.
                string url = "https://www.google.com/s2/favicons?domain=" + Uri.EscapeDataString(uri.Host) + "&sz=256";
                byte[] data;
                using (var wc = new WebClient())
                {
                    Task<byte[]> download = wc.DownloadDataTaskAsync(url);
                    if (await Task.WhenAny(download, Task.Delay(10000)) != download)
                    {
                        wc.CancelAsync();
                        return null;
                    }
                    data = await download;
                }
                if (data == null || data.Length == 0) return null;
                using (var ms = new MemoryStream(data))
                using (Image img = Image.FromStream(ms))
                {
                    // The bytes are decoded to confirm they are an image, and anything narrower
                    // than 64 pixels is rejected, so only a genuinely large icon replaces the
                    // page's own.
                    return img.Width >= 64 ? data : null;
                }
            }
            catch
            {
                return null;
            }
        }

        private void ChooseIcon(string serviceId)
        {
            var svc = _services.FirstOrDefault(x => x.Id == serviceId);
            if (svc == null) return;
            WebView2 view;
            // The picker gets the live CoreWebView2 when the service has a view, and null
            // otherwise.
            CoreWebView2 core = _views.TryGetValue(serviceId, out view) && view != null ? view.CoreWebView2 : null;
            using (var picker = new IconPickerForm(svc, core))
            {
                if (picker.ShowDialog(this) != DialogResult.OK) return;
                // Choosing to pick from the device hands over to the file dialog flow instead of
                // using picker bytes.
                if (picker.ChooseFromDevice)
                {
                    ChooseCustomIcon(serviceId);
                    return;
                }
                if (picker.ChosenPng == null) return;
                try
                {
                    // The chosen PNG bytes go through a temp file because CopyCustomIcon takes a
                    // file path; the temp copy is then deleted on a best-effort basis.
                    string temp = Path.Combine(Path.GetTempPath(), "telmetor_icon_" + serviceId + ".png");
                    File.WriteAllBytes(temp, picker.ChosenPng);
                    svc.IconPath = IconStore.CopyCustomIcon(serviceId, temp);
                    try { File.Delete(temp); } catch { }
                    // CustomIcon makes FetchIconAsync skip this service from now on, so the choice
                    // is not overwritten by a site icon.
                    svc.CustomIcon = true;
                    svc.IconChosen = true;
                    SaveServices();
                    ServiceButton btn;
                    if (_buttons.TryGetValue(serviceId, out btn)) btn.ReloadIcon();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, L.F("تعذّر استخدام الصورة:\n{0}", ex.Message), "TelmeTor",
                        MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1, L.MsgOptions);
                }
            }
        }

        private void ChooseCustomIcon(string serviceId)
        {
            var svc = _services.FirstOrDefault(x => x.Id == serviceId);
            if (svc == null) return;
            using (var dlg = new OpenFileDialog())
            {
                dlg.Title = L.T("اختر أيقونة للخدمة");
                dlg.Filter = L.T("صور|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.ico");
                // The dialog opens in the ServiceIcons folder next to the executable when it
                // exists.
                string iconsDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ServiceIcons");
                if (Directory.Exists(iconsDir)) dlg.InitialDirectory = iconsDir;
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    // A file IconStore recognises as one of its built-in icons is stored by name
                    // and not copied, and CustomIcon is cleared because the built-in icon already
                    // blocks auto fetching.
                    string builtIn = IconStore.GetBuiltInIconName(dlg.FileName);
                    if (builtIn != null)
                    {
                        svc.BuiltInIcon = builtIn;
                        svc.CustomIcon = false;
                        svc.IconChosen = true;
                    }
                    else
                    {
                        svc.IconPath = IconStore.CopyCustomIcon(serviceId, dlg.FileName);
                        svc.CustomIcon = true;
                        svc.IconChosen = true;
                    }
                    SaveServices();
                    ServiceButton btn;
                    if (_buttons.TryGetValue(serviceId, out btn)) btn.ReloadIcon();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, L.F("تعذّر استخدام الصورة:\n{0}", ex.Message), "TelmeTor",
                        MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1, L.MsgOptions);
                }
            }
        }

        private async void UseSiteIcon(string serviceId)
        {
            var svc = _services.FirstOrDefault(x => x.Id == serviceId);
            if (svc == null) return;
            // All user icon choices are cleared first, and any auto icon already saved on disk is
            // shown at once while a fresh fetch runs.
            svc.CustomIcon = false;
            svc.BuiltInIcon = null;
            svc.IconChosen = false;
            string autoPath = IconStore.GetAutoIconPath(serviceId);
            svc.IconPath = File.Exists(autoPath) ? autoPath : null;
            SaveServices();
            ServiceButton btn;
            if (_buttons.TryGetValue(serviceId, out btn)) btn.ReloadIcon();
            WebView2 view;
            if (_views.TryGetValue(serviceId, out view))
                await FetchIconAsync(view, serviceId, true);
        }

        private void EditService(string serviceId)
        {
            int index = _services.FindIndex(x => x.Id == serviceId);
            if (index < 0) return;
            using (var form = new AddServiceForm(_services[index]))
            {
                // The dialog gets all workspaces plus every workspace the service belongs to, so
                // it can show its current membership.
                form.SetSections(_settings.Workspaces, _services[index].AllWorkspaceIds());
                if (form.ShowDialog(this) != DialogResult.OK || form.Result == null) return;

                ServiceItem updated = form.Result;
                // The old item is kept before replacement because the URL and advanced-setting
                // comparisons below need both versions.
                ServiceItem previous = _services[index];
                string oldUrl = _services[index].Url;
                _services[index] = updated;
                SaveServices();
                // The sidebar is rebuilt and the theme re-applied so the replaced item's name and
                // icon appear on new buttons.
                BuildSidebar();
                ApplyTheme();

                WebView2 view;
                // A URL change navigates the existing view when it is ready; when advanced
                // settings also differ, the view is then recreated.
                if (oldUrl != updated.Url && _views.TryGetValue(serviceId, out view) && view.CoreWebView2 != null)
                    view.CoreWebView2.Navigate(updated.Url);
                if (previous.AdvancedDiffers(updated))
                    RecreateView(serviceId);
                // The window title follows the edit only when this service is the one on screen.
                if (_activeId == serviceId)
                    Text = AppTitle + " - " + updated.Name;
            }
        }

        #endregion

        #region أيقونة الشريط

        private void CreateTray()
        {
            _trayMenu = new ContextMenuStrip { RightToLeft = L.RightToLeft };
            _trayMenu.Items.Add(L.T("إظهار TelmeTor"), null, (s, e) => BringToFrontFromOtherInstance());
            _trayLockItem = new ToolStripMenuItem(L.T("قفل الآن"), null, (s, e) => LockNow());
            _trayMenu.Items.Add(_trayLockItem);
            _trayMenu.Items.Add(new ToolStripSeparator());
            _trayMenu.Items.Add(L.T("خروج"), null, (s, e) => ExitApp());
            // The theme is applied each time the menu opens, so it follows theme changes made
            // after the tray was created.
            _trayMenu.Opening += (s, e) => ThemeManager.ApplyToMenu(_trayMenu, ThemeManager.Current);

            _tray = new NotifyIcon
            {
                Icon = Icon ?? SystemIcons.Application,
                Text = "TelmeTor",
                ContextMenuStrip = _trayMenu
            };
            _tray.DoubleClick += (s, e) => BringToFrontFromOtherInstance();
            // Sets visibility and lock item state from the current settings; the icon stays hidden
            // unless minimise-to-tray is on.
            UpdateTray();
        }

        private void UpdateTray()
        {
            if (_tray == null) return;
            _tray.Visible = _settings.MinimizeToTray;
            // Lock Now is only enabled when a lock can actually be applied, matching the guard in
            // LockNow.
            _trayLockItem.Enabled = IsLockConfigured();
        }

        private void ExitApp()
        {
            InstallStagedUpdateOnExit();
            // _exiting makes OnFormClosing let the close through even when minimise-to-tray would
            // otherwise just hide the window.
            _exiting = true;
            // When CloseOtherForms returns true, Close is posted to the message queue so it runs
            // after the current handler returns instead of inside it.
            if (CloseOtherForms(true))
            {
                BeginInvoke(new Action(Close));
                return;
            }
            Close();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Placement is saved on every close attempt, including one that only hides the window
            // to the tray.
            SaveWindowPlacement();
            // Only a user close with minimise-to-tray on is turned into hiding; Windows shutdown,
            // task manager and application exits still close the form.
            if (!_exiting && _settings.MinimizeToTray && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
                ShowTrayHintOnce();
                return;
            }
            base.OnFormClosing(e);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            if (_tray != null)
            {
                // The tray icon is hidden before disposal so it does not linger in the
                // notification area after exit.
                _tray.Visible = false;
                _tray.Dispose();
            }
            base.OnFormClosed(e);
        }

        private void LoadAppIcon()
        {
            try
            {
                using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("TelmeTor.AppIcon.ico"))
                {
                    // When the embedded icon resource is missing the form keeps its current icon
                    // and _appIcon is left unchanged.
                    if (s == null) return;
                    Icon = new Icon(s);
                    _appIcon = Icon;
                }
            }
            catch { }
        }

        #endregion

        #region Events

        private void MainForm_Shown(object sender, EventArgs e)
        {
            SelectFirstShownIfNeeded();
            PreloadAllServices();
            ShowSignInGateIfNeeded();

            // Skip(1) drops the executable path so only real arguments reach the command handler.
            var cli = Environment.GetCommandLineArgs().Skip(1).ToArray();
            HandleExternalCommand(cli, true);

            bool minimized = Environment.GetCommandLineArgs().Any(a =>
                string.Equals(a, "--minimized", StringComparison.OrdinalIgnoreCase));
            bool hidden = Environment.GetCommandLineArgs().Any(a =>
                string.Equals(a, "--hidden", StringComparison.OrdinalIgnoreCase));

            // The hidden switch is honoured only when minimise-to-tray is on; otherwise the window
            // would vanish with no tray icon to restore it.
            if (hidden && _settings.MinimizeToTray)
            {
                // Hide is posted instead of called directly so it runs after the Shown handler has
                // finished.
                BeginInvoke((Action)Hide);
                return;
            }

            // Starting minimised needs both the minimized switch and the StartMinimized setting;
            // with the tray enabled it hides, otherwise it minimises to the taskbar.
            if (!minimized || !_settings.StartMinimized) return;
            if (_settings.MinimizeToTray)
                BeginInvoke((Action)Hide);
            else
                WindowState = FormWindowState.Minimized;
        }

        #endregion

        #region قفل التطبيق

        private bool IsLockConfigured()
        {
            // A lock needs the setting on, a stored password hash, and a non-free licence; any
            // missing condition disables every lock path.
            return _settings.LockEnabled && !string.IsNullOrEmpty(_settings.PasswordHash) && !LicenseManager.IsFree;
        }

        private void CreateLockPanel()
        {
            _lockPanel = new LockPanel { Visible = false };
            // The panel is scaled once on creation, so it matches the rest of the DPI-scaled form.
            DpiHelper.ScaleForm(_lockPanel);
            _lockPanel.RecoveryRequested += (s, e) => TryRecoveryUnlock();
            _lockPanel.PinnedInputLanguage = _settings.LockInputLanguage;
            _lockPanel.PinnedInputLanguageChanged += (s, lang) =>
            {
                _settings.LockInputLanguage = lang;
                // The pinned input language is saved immediately; a failed save is ignored and the
                // value stays in memory.
                try { SettingsStore.Save(_settings); } catch { }
            };
            _lockPanel.UnlockRequested += (s, password) =>
            {
                // The typed password is checked against the stored hash and salt; on failure the
                // panel stays up and shows an error.
                if (PasswordHelper.Verify(password, _settings.PasswordHash, _settings.PasswordSalt))
                    Unlock();
                else
                    _lockPanel.ShowError(L.T("كلمة المرور غير صحيحة"));
            };
            Controls.Add(_lockPanel);
        }

        private void LockNow()
        {
            if (!IsLockConfigured()) return;
            _locked = true;
            // Sidebar and content are hidden as well as covered, so nothing behind the lock panel
            // can take focus or clicks.
            panelSidebar.Visible = false;
            panelContent.Visible = false;
            _lockPanel.Reset();
            _lockPanel.Visible = true;
            _lockPanel.BringToFront();
            ApplyFocusState();
            // The password box is focused only while the form is visible, such as when locking
            // from the tray while hidden.
            if (Visible) _lockPanel.FocusPassword();
            CloseOtherForms(false);
            HidePopupsForLock();
            // LockedAtExit is persisted at once, so the locked state is known even if the app ends
            // before a normal save.
            _settings.LockedAtExit = true;
            try { SettingsStore.Save(_settings); } catch { }
        }

        private void Unlock()
        {
            _locked = false;
            _lockPanel.Visible = false;
            panelSidebar.Visible = true;
            panelContent.Visible = true;
            ApplyFocusState();
            _settings.LockedAtExit = false;
            try { SettingsStore.Save(_settings); } catch { }
            // External commands that arrived while locked run only now, followed by held popups
            // and the sign-in gate.
            RunPendingExternalCommand();
            ShowPopupsAfterUnlock();
            ShowSignInGateIfNeeded();
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Ctrl+L locks only when a lock is configured and not already active; otherwise the
            // key falls through to normal handling.
            if (keyData == (Keys.Control | Keys.L) && IsLockConfigured() && !_locked)
            {
                LockNow();
                return true;
            }
            // Stage shortcuts are ignored while locked, so the keyboard cannot switch content
            // behind the lock panel.
            if (!_locked && HandleStageShortcut(keyData)) return true;
            return base.ProcessCmdKey(ref msg, keyData);
        }

        #endregion

        #region إطار واحد (تبديل التطبيقات)

        public void BringToFrontFromOtherInstance()
        {
            // Called from the tray and from a second launch; restores a hidden or minimised window
            // before raising it.
            if (!Visible) Show();
            if (WindowState == FormWindowState.Minimized)
                WindowState = FormWindowState.Normal;
            // Surfacing the form is not enough: behind another app the taskbar button
            // only flashes. Toggling TopMost raises the form above the other windows.
            TopMost = true;
            Activate();
            TopMost = false;
        }

        #endregion

        protected override void Dispose(bool disposing)
        {
            // Releases the designer components container before the base form disposes its own
            // resources.
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }
    }
}
