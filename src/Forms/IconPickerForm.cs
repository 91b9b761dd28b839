/*
 * Lets the user pick a service icon from images gathered off the service's site, or choose to
 * supply one from the device instead. Once the dialog is shown, LoadAllAsync collects candidate
 * URLs and expands web app manifests into the icons they list. It gets those URLs from the live
 * WebView2 page through a script, or from downloaded HTML when no WebView is given. It then
 * downloads them in parallel and also asks WebView2 for its own favicon. AddCandidate decodes each
 * payload, re-encodes it as PNG and drops duplicates by hash, and BuildGrid lays the survivors out
 * as clickable tiles. Select tracks the current tile, and Save copies its PNG to ChosenPng before
 * closing with OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using TelmeTor.Models;
using TelmeTor.Services;
using Microsoft.Web.WebView2.Core;

namespace TelmeTor.Forms
{
    /// <summary>
    /// Pick a service icon from the site itself: gathers favicons, touch icons,
    /// manifest icons and the og:image image straight from the current page.
    /// Candidates are decoded locally to show their real resolution, so the
    /// biggest and sharpest one can simply be chosen.
    /// </summary>
    public class IconPickerForm : Form
    {
        private readonly FlowLayoutPanel _grid = new FlowLayoutPanel();
        private readonly Label _status = new Label();
        private readonly Button _btnSave = new Button();
        private readonly Button _btnDevice = new Button();
        private readonly Button _btnCancel = new Button();

        /// <summary>
        /// Holds every decoded candidate; the form owns their bitmaps and frees them in Dispose.
        /// </summary>
        private readonly List<Candidate> _items = new List<Candidate>();
        private readonly ServiceItem _svc;
        private readonly CoreWebView2 _core;
        private Candidate _selected;
        /// <summary>
        /// ChosenPng is set only by Save and ChooseFromDevice only by the device button, and both
        /// end with DialogResult OK, so a caller must check which one is set.
        /// </summary>
        public byte[] ChosenPng { get; private set; }
        public bool ChooseFromDevice { get; private set; }

        public IconPickerForm(ServiceItem svc, CoreWebView2 core)
        {
            _svc = svc;
            _core = core;
            Text = L.T("اختيار أيقونة") + " — " + (svc != null ? svc.Name : "");
            RightToLeft = L.RightToLeft; RightToLeftLayout = L.Rtl;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            if (AppIconProvider.Icon != null) Icon = AppIconProvider.Icon;
            MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(560, 400);
            Font = new Font("Segoe UI", 10f);

            _status.SetBounds(16, 12, 528, 24);
            _status.Text = L.T("جارٍ جلب أيقونات الموقع…");
            _grid.SetBounds(16, 40, 528, 290);
            _grid.AutoScroll = true; _grid.WrapContents = true;
            _grid.BorderStyle = BorderStyle.FixedSingle;

            _btnSave.Text = L.T("حفظ"); _btnSave.SetBounds(16, 346, 110, 34); _btnSave.Enabled = false;
            _btnSave.Click += (s, e) => Save();
            _btnDevice.Text = L.T("اختيار من الجهاز…"); _btnDevice.SetBounds(136, 346, 170, 34);
            _btnDevice.Click += (s, e) => { ChooseFromDevice = true; DialogResult = DialogResult.OK; Close(); };
            _btnCancel.Text = L.T("إلغاء"); _btnCancel.SetBounds(434, 346, 110, 34);
            _btnCancel.DialogResult = DialogResult.Cancel; CancelButton = _btnCancel;

            Controls.AddRange(new Control[] { _status, _grid, _btnSave, _btnDevice, _btnCancel });
            ThemeManager.ApplyToDialog(this, ThemeManager.Current);
            DpiHelper.ScaleForm(this);
            // Loading starts on Shown rather than in the constructor, so the dialog appears with
            // its status text while the network work runs.
            Shown += async (s, e) => await LoadAllAsync();
        }

        private void Save()
        {
            // Both the Save button and a double click reach this; the button stays disabled until
            // Select runs.
            if (_selected == null) return;
            ChosenPng = _selected.Png;
            DialogResult = DialogResult.OK;
            Close();
        }

        private async Task LoadAllAsync()
        {
            var urls = new List<string>();
            // Prefers the WebView's current address, since it can differ from the stored service
            // URL. Falls back to that URL when there is no WebView or the WebView reports null.
            string pageUrl = _core != null ? (_core.Source ?? _svc.Url) : _svc.Url;
            try
            {
                if (_core != null)
                {
                    // Ask the live page: linked icons (incl. dynamic ones) and og:image.
                    var json = await _core.ExecuteScriptAsync(
                        "(function(){var out=[];function add(u){if(u)out.push(u);}" +
                        "var ls=document.querySelectorAll('link[rel]');" +
                        "for(var i=0;i<ls.length;i++){var r=(ls[i].rel||'').toLowerCase();" +
                        "if(r.indexOf('icon')>=0)add(ls[i].href);if(r.indexOf('manifest')>=0)add('M|'+ls[i].href);}" +
                        "var og=document.querySelector('meta[property=\"og:image\"]');if(og)add(og.content);" +
                        "add(location.origin+'/favicon.ico');return out.join('\\n');})()");
                    // ExecuteScriptAsync returns the script's string result JSON-encoded, with
                    // quotes and escapes. Stripping the outer quotes and unescaping yields the
                    // newline-separated list, and entries prefixed with M| mark manifest links. A
                    // non-string result such as null is ignored.
                    if (!string.IsNullOrEmpty(json) && json.StartsWith("\""))
                        foreach (var u in Regex.Unescape(json.Substring(1, json.Length - 2)).Split('\n')) urls.Add(u);
                }
                else
                {
                    // Harvest straight from the raw HTML (viewer overlay).
                    string html = await DownloadStringAsync(pageUrl);
                    // A malformed pageUrl throws here; the outer catch logs it, and the download
                    // step then runs on whatever was collected, possibly nothing.
                    var pb = new Uri(pageUrl);
                    if (html != null)
                    {
                        // Only link tags whose rel mentions icon or manifest are kept. Their hrefs
                        // are resolved against the page URL, and manifest links get the M| prefix
                        // so they can be expanded and then removed.
                        foreach (Match m in Regex.Matches(html, "<link\\b[^>]*>", RegexOptions.IgnoreCase))
                        {
                            string tag = m.Value;
                            string rel = Attr(tag, "rel"), href = Attr(tag, "href");
                            if (rel == null || href == null) continue;
                            string relL = rel.ToLowerInvariant();
                            if (relL.Contains("icon")) urls.Add(Abs(pb, href));
                            if (relL.Contains("manifest")) urls.Add("M|" + Abs(pb, href));
                        }
                        var og = Regex.Match(html, "<meta\\b[^>]*property\\s*=\\s*[\"']og:image[\"'][^>]*>", RegexOptions.IgnoreCase);
                        if (og.Success) { var c2 = Attr(og.Value, "content"); if (c2 != null) urls.Add(Abs(pb, c2)); }
                    }
                    urls.Add(pb.GetLeftPart(UriPartial.Authority) + "/favicon.ico");
                }

                // Resolve manifest icons (web app manifests list many icon sizes).
                foreach (string mu in urls.Where(u => u.StartsWith("M|")).Select(u => u.Substring(2)).ToList())
                {
                    // The list of manifest URLs was copied with ToList, so urls can grow inside
                    // this loop. Each manifest src value is found by regex, its escaped slashes
                    // are unescaped, and it is resolved against the manifest's own URL, not the
                    // page's.
                    string man = await DownloadStringAsync(mu);
                    if (man == null) continue;
                    foreach (Match m in Regex.Matches(man, "\"src\"\\s*:\\s*\"([^\"]+)\""))
                        urls.Add(Abs(new Uri(mu), m.Groups[1].Value.Replace("\\/", "/")));
                }
                // Drops the M| markers once they are expanded, along with blank entries such as
                // empty script lines.
                urls.RemoveAll(u => u.StartsWith("M|") || string.IsNullOrWhiteSpace(u));
                // Independent source: Google's favicon service.
                Uri bu;
                // Only added when pageUrl parses as absolute, with the host escaped into the query
                // string at size 256.
                if (Uri.TryCreate(pageUrl, UriKind.Absolute, out bu))
                    urls.Add("https://www.google.com/s2/favicons?domain=" + Uri.EscapeDataString(bu.Host) + "&sz=256");
            }
            catch (Exception ex) { AppLog.Error("IconPicker urls", ex); }

            // Download in parallel, merge.
            foreach (byte[] data in await Task.WhenAll(urls.Distinct().Select(u => DownloadAsync(u)).ToList()))
                AddCandidate(data);

            // The browser's own favicon (often the only one for SPA sites).
            if (_core != null)
            {
                // The browser favicon is added after the URL downloads. Any failure here is
                // swallowed so it cannot stop the grid from being built.
                try
                {
                    using (var s = await _core.GetFaviconAsync(CoreWebView2FaviconImageFormat.Png))
                    using (var ms = new MemoryStream())
                    {
                        if (s != null) { s.CopyTo(ms); AddCandidate(ms.ToArray()); }
                    }
                }
                catch { }
            }

            // The dialog may be closed while downloads run; building tiles on a disposed form is
            // skipped.
            if (IsDisposed) return;
            BuildGrid();
        }

        private static string Attr(string tag, string name)
        {
            // Matches name="v", name='v' or an unquoted value up to whitespace or >, then
            // HTML-decodes it, so href="a&amp;b" gives a&b. Returns null when the attribute is
            // absent.
            var m = Regex.Match(tag, name + "\\s*=\\s*(?:\"([^\"]*)\"|'([^']*)'|([^\\s>]+))", RegexOptions.IgnoreCase);
            return m.Success ? WebUtility.HtmlDecode(m.Groups[1].Success ? m.Groups[1].Value
                 : m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value) : null;
        }

        private static string Abs(Uri b, string href)
        {
            Uri u;
            // Relative hrefs such as /icon.png resolve against the base. If resolution fails, the
            // href is returned unchanged for DownloadAsync to accept or drop.
            return Uri.TryCreate(b, href, out u) ? u.ToString() : href;
        }

        private static async Task<string> DownloadStringAsync(string url)
        {
            var d = await DownloadAsync(url);
            // Decodes as UTF-8 whatever charset the response declares; null means the download
            // failed.
            return d == null ? null : Encoding.UTF8.GetString(d);
        }

        private static async Task<byte[]> DownloadAsync(string url)
        {
            try
            {
                // data: URLs are decoded inline without a request, and only base64 payloads are
                // read. Text after ;base64, becomes the bytes, while a data URL without that
                // marker yields null.
                if (url.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
                {
                    int i = url.IndexOf(";base64,", StringComparison.OrdinalIgnoreCase);
                    return i > 0 ? Convert.FromBase64String(url.Substring(i + 8)) : null;
                }
                // Any scheme other than http or https returns null here, including relative
                // strings that Abs could not resolve.
                if (!IsWebAddress(url)) return null;
                using (var wc = new WebClient())
                {
                    wc.Headers[HttpRequestHeader.UserAgent] = "Mozilla/5.0 (Windows NT 10.0; Win64; x64) TelmeTor";
                    var task = wc.DownloadDataTaskAsync(url);
                    // Waits at most 10 seconds, then cancels and returns null. The catch below
                    // turns any error, including HTTP failures and bad base64, into null as well.
                    if (await Task.WhenAny(task, Task.Delay(10000)) != task) { wc.CancelAsync(); return null; }
                    return await task;
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Only a web address is fetched for an icon, never a file or a network share that a page
        /// names.
        /// </summary>
        internal static bool IsWebAddress(string url)
        {
            Uri target;
            return Uri.TryCreate(url, UriKind.Absolute, out target)
                && (target.Scheme == Uri.UriSchemeHttp || target.Scheme == Uri.UriSchemeHttps);
        }

        /// <summary>
        /// Runs only from LoadAllAsync after its awaits, which resume on the UI thread, so _items
        /// is not changed concurrently.
        /// </summary>
        private void AddCandidate(byte[] data)
        {
            // Ignore empty payloads and anything over 5 MB before trying to decode it, and anything
            // that arrives after the dialog was disposed, since nothing would free its bitmap.
            if (IsDisposed || data == null || data.Length == 0 || data.Length > 5 * 1024 * 1024) return;
            try
            {
                Bitmap bmp;
                // ICO files: ask for the frame closest to 256×256.
                if (data.Length > 4 && data[0] == 0 && data[1] == 0 && data[2] == 1 && data[3] == 0)
                {
                    // Bytes 00 00 01 00 open an ICO file. If the Icon constructor rejects the
                    // data, it is decoded as a general image instead.
                    try
                    {
                        using (var ms = new MemoryStream(data))
                        using (var ic = new Icon(ms, new Size(256, 256))) bmp = ic.ToBitmap();
                    }
                    catch
                    {
                        using (var ms = new MemoryStream(data))
                        using (var im = Image.FromStream(ms)) bmp = new Bitmap(im);
                    }
                }
                else
                {
                    using (var ms = new MemoryStream(data))
                    using (var im = Image.FromStream(ms)) bmp = new Bitmap(im);
                }
                // Images under 8 pixels wide or high are discarded and their bitmaps freed.
                if (bmp.Width < 8 || bmp.Height < 8) { bmp.Dispose(); return; }
                byte[] png;
                // Every candidate is re-encoded to PNG, so ChosenPng is PNG whatever the source
                // format was. The hash below is taken over these PNG bytes.
                using (var ms = new MemoryStream()) { bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png); png = ms.ToArray(); }
                string hash;
                using (var md5 = System.Security.Cryptography.MD5.Create())
                    hash = Convert.ToBase64String(md5.ComputeHash(png));
                // A matching hash of the re-encoded PNG means the image is already present; the
                // new bitmap is freed and the first copy kept.
                if (_items.Any(x => x.Hash == hash)) { bmp.Dispose(); return; } // duplicate
                _items.Add(new Candidate { Image = bmp, Png = png, W = bmp.Width, H = bmp.Height, Hash = hash });
            }
            catch { }
        }

        private void BuildGrid()
        {
            // Clear removes old tiles without disposing them; the bitmaps stay owned by _items.
            _grid.Controls.Clear();
            if (_items.Count == 0) { _status.Text = L.T("لم يُعثر على أيقونات في الموقع."); return; }
            _status.Text = L.T("اختر الأيقونة:");
            // Square candidates first, then biggest.
            var ordered = _items.OrderByDescending(x => Square(x)).ThenByDescending(x => Math.Min(x.W, x.H)).ToList();
            var th = ThemeManager.Current;
            foreach (var c in ordered)
            {
                // Sizes go through DpiHelper.S because these controls are created after
                // DpiHelper.ScaleForm already ran in the constructor.
                var tile = new Panel
                {
                    Size = new Size(DpiHelper.S(112), DpiHelper.S(132)),
                    Margin = new Padding(DpiHelper.S(6)),
                    Padding = new Padding(DpiHelper.S(4)),
                    Cursor = Cursors.Hand,
                };
                // Shares the candidate's bitmap, which the form's Dispose frees.
                var pic = new PictureBox
                {
                    Image = c.Image,
                    SizeMode = PictureBoxSizeMode.Zoom,
                    Dock = DockStyle.Top,
                    Height = DpiHelper.S(96),
                    Cursor = Cursors.Hand,
                };
                // Shows the pixel size, e.g. 256×256; turning RightToLeft off keeps the width
                // before the height in right-to-left layouts.
                var lbl = new Label
                {
                    Text = c.W + "×" + c.H,
                    Dock = DockStyle.Bottom,
                    Height = DpiHelper.S(24),
                    TextAlign = ContentAlignment.MiddleCenter,
                    RightToLeft = RightToLeft.No,
                };
                tile.Controls.Add(pic);
                tile.Controls.Add(lbl);
                c.Tile = tile;
                // Each handler captures this iteration's candidate. Handlers go on the tile,
                // picture and label, so a click anywhere selects the tile and a double click
                // selects and saves.
                EventHandler pick = (s, e) => Select(c);
                EventHandler accept = (s, e) => { Select(c); Save(); };
                foreach (Control x in new Control[] { tile, pic, lbl }) { x.Click += pick; x.DoubleClick += accept; }
                _grid.Controls.Add(tile);
            }
            // Preselects the first tile in sort order, which also enables Save.
            Select(ordered.First());
        }

        private static bool Square(Candidate c)
        {
            // Allows up to a 25% difference: 100×120 counts (120 ≤ 125) but 100×130 does not. A
            // wide image therefore sorts after all near-square ones, which then order by their
            // smaller side, e.g. 256×256 before 192×192.
            return Math.Max(c.W, c.H) <= Math.Min(c.W, c.H) * 1.25;
        }

        private void Select(Candidate c)
        {
            _selected = c;
            var th = ThemeManager.Current;
            // Repaints every tile: the selected one gets the accent colour and the others the
            // theme's input background, or the system window colour when there is no theme.
            foreach (var it in _items.Where(i => i.Tile != null))
                it.Tile.BackColor = ReferenceEquals(it, c)
                    ? TelmeTor.Controls.SettingsPalette.Accent(th) : (th != null ? th.InputBack : SystemColors.Window);
            _btnSave.Enabled = true;
        }

        protected override void Dispose(bool disposing)
        {
            // Bitmaps are shared with the tiles' PictureBoxes, so they are freed here rather than
            // per tile. AddCandidate's IsDisposed check keeps late arrivals from being added after
            // this runs.
            if (disposing)
                foreach (var c in _items) if (c.Image != null) c.Image.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Image is shown and disposed by the form, Png is what Save returns, and Tile is set by
        /// BuildGrid and read by Select.
        /// </summary>
        private class Candidate
        {
            public Bitmap Image;
            public byte[] Png;
            public int W, H;
            public string Hash;
            public Panel Tile;
        }
    }
}
