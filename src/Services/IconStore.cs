using System;
using System.Drawing;
using System.Drawing.Imaging;
using TelmeTor.Models;

namespace TelmeTor.Services
{
    /// <summary>
    /// Local PNG storage for desktop shortcut icons.
    /// Folder layout:
    ///   {ServiceStore.BaseFolder}\Icons\{serviceId}.png        (auto, downloaded)
    ///   {ServiceStore.BaseFolder}\Icons\{serviceId}_custom.*   (user chose custom file)
    /// </summary>
    public static class IconStore
    {
        public static string IconsFolder
        {
            get { return System.IO.Path.Combine(ServiceStore.BaseFolder, "Icons"); }
        }

        public static string GetAutoIconPath(string serviceId)
        {
            return System.IO.Path.Combine(IconsFolder, serviceId + ".png");
        }

        /// <summary>Save downloaded bytes as PNG. Returns saved path or null.</summary>
        public static string SaveAutoIcon(string serviceId, byte[] data)
        {
            // Null and empty data both return null, and so does anything over 2 MiB (2 * 1024 *
            // 1024 = 2,097,152 bytes), before any decoding is tried.
            if (data == null || data.Length == 0) return null;
            if (data.Length > 2 * 1024 * 1024) return null; // keep it small
            try
            {
                System.IO.Directory.CreateDirectory(IconsFolder);
                string path = GetAutoIconPath(serviceId);
                // The image is decoded from memory and copied into a new Bitmap before saving, so
                // the file is always written as PNG whatever format came in, and no stream is left
                // tied to the image.
                using (System.IO.MemoryStream ms = new System.IO.MemoryStream(data))
                using (System.Drawing.Image img = System.Drawing.Image.FromStream(ms))
                using (System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(img))
                {
                    bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
                }
                return path;
            }
            catch
            {
                return null;
            }
        }

        public static string BuiltInIconsFolder
        {
            get
            {
                return System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "ServiceIcons");
            }
        }

        /// <summary>
        /// If <paramref name="file"/> lives in the app's built-in ServiceIcons folder,
        /// returns that file's name (bare name, no path) to store, instead of an
        /// absolute path tied to this install. Null otherwise (e.g. a user's own
        /// custom icon elsewhere on disk).
        /// </summary>
        public static string GetBuiltInIconName(string file)
        {
            try
            {
                string full = System.IO.Path.GetFullPath(file);
                string folder = System.IO.Path.GetDirectoryName(full);
                // Only the name of the file's immediate parent folder is checked, so a file in any
                // folder called ServiceIcons passes this step; the name is then accepted only if
                // the same file name also exists in this install's built-in folder.
                if (!string.Equals(System.IO.Path.GetFileName(folder), "ServiceIcons", System.StringComparison.OrdinalIgnoreCase))
                    return null;
                string name = System.IO.Path.GetFileName(file);
                return BuiltInPath(name) != null ? name : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Source path for a service's icon: <c>ServiceIcons</c>, else the stored <c>IconPath</c>.
        /// User file (<c>CustomIcon</c>) wins.
        /// </summary>
        public static string ResolveIconPath(ServiceItem svc)
        {
            if (svc == null) return null;
            // A custom icon is used only while its file still exists; if it is missing, the
            // built-in and WhatsApp-name lookups below get their turn.
            if (svc.CustomIcon && System.IO.File.Exists(svc.IconPath))
                return svc.IconPath;
            string bundled = BuiltInPath(svc.BuiltInIcon);
            if (bundled != null) return bundled;
            // WhatsApp presets may have a bundled icon named after the service's Name.
            if (svc.IsWhatsAppPreset() && !string.IsNullOrWhiteSpace(svc.Name))
            {
                bundled = BuiltInPath("whatsapp_" + svc.Name.Trim() + ".png");
                if (bundled != null) return bundled;
            }
            // This may return a path that does not exist, or null; callers must check.
            return svc.IconPath;
        }

        private static string BuiltInPath(string name)
        {
            // Names holding path separators or other invalid file-name characters are turned away
            // here, so a stored name cannot reach outside the built-in folder.
            if (string.IsNullOrWhiteSpace(name) || name.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) >= 0)
                return null;
            string p = System.IO.Path.Combine(BuiltInIconsFolder, name);
            return System.IO.File.Exists(p) ? p : null;
        }

        /// <summary>Copy a user-picked image into the Icons folder as &lt;id&gt;_custom.&lt;ext&gt;.</summary>
        public static string CopyCustomIcon(string serviceId, string sourceFile)
        {
            System.IO.Directory.CreateDirectory(IconsFolder);
            string ext = System.IO.Path.GetExtension(sourceFile);
            // A source file with no extension is stored as .png.
            if (string.IsNullOrEmpty(ext)) ext = ".png";
            string dest = System.IO.Path.Combine(IconsFolder, serviceId + "_custom" + ext.ToLowerInvariant());
            // Remove any older custom icon file for this service (different extension).
            try
            {
                string[] old = System.IO.Directory.GetFiles(IconsFolder, serviceId + "_custom.*");
                foreach (string o in old)
                    if (!string.Equals(o, dest, System.StringComparison.OrdinalIgnoreCase))
                        System.IO.File.Delete(o);
            }
            catch { }
            // Unlike the delete step, a copy failure is not caught and reaches the caller.
            System.IO.File.Copy(sourceFile, dest, true);
            return dest;
        }

        /// <summary>
        /// The built-in template <paramref name="baseName"/> with the tag drawn in
        /// white over its badge band. Without a template, the service's own icon
        /// gets a dark rounded badge carrying the tag. Returns null when the icon
        /// is custom, when there is neither template nor tag, or when the icon
        /// cannot be read. The result is a new <see cref="Bitmap"/> the caller
        /// must dispose.
        /// </summary>
        public static Bitmap TagIcon(ServiceItem svc, string tag, string baseName)
        {
            if (svc == null || svc.CustomIcon) return null;
            Bitmap bmp = null;   // freed when the service's icon can't be drawn onto it
            try
            {
                Bitmap basePng = null;
                // This runs before the cache lookup so that a template edited on disk is reloaded
                // rather than served stale.
                DropBaseIfChanged(baseName);
                lock (_numberBases)
                {
                    if (!_numberBases.TryGetValue(baseName, out basePng))
                    {
                        string p = BuiltInPath(baseName);
                        if (p != null)
                        {
                            // The file is read into memory first so that the cached Bitmap does
                            // not keep a lock on the template file.
                            using (System.IO.MemoryStream ms = new System.IO.MemoryStream(System.IO.File.ReadAllBytes(p)))
                            using (Image img = Image.FromStream(ms))
                                basePng = new Bitmap(img);
                            // Cached bitmaps are shared and must never be disposed by callers;
                            // each call draws onto its own copy instead.
                            _numberBases[baseName] = basePng;
                        }
                    }
                }

                if (basePng != null)
                {
                    // k = width / 256 scales the 256px design, so a 512px template gets k = 2 and
                    // the text centred at y = 383.
                    Bitmap tb = new Bitmap(basePng.Width, basePng.Height, PixelFormat.Format32bppArgb);
                    using (Graphics g = Graphics.FromImage(tb))
                    {
                        g.DrawImage(basePng, 0, 0, basePng.Width, basePng.Height);
                        if (!string.IsNullOrEmpty(tag)) DrawTagText(g, tag, basePng.Width / 256f, 191.5f);
                    }
                    return tb;
                }
                // Without a template, there is nothing to draw unless a tag is given.
                if (string.IsNullOrEmpty(tag)) return null;

                string src = svc.IconPath;
                if (string.IsNullOrWhiteSpace(src) || !System.IO.File.Exists(src)) return null;
                // The fallback is always 256x256, so k is 1 and the design coordinates are used as
                // they are.
                bmp = new Bitmap(256, 256, PixelFormat.Format32bppArgb);
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    using (System.IO.MemoryStream ms = new System.IO.MemoryStream(System.IO.File.ReadAllBytes(src)))
                    using (Image img = Image.FromStream(ms))
                        g.DrawImage(img, 0, 0, 256, 256);

                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    using (System.Drawing.Drawing2D.GraphicsPath badge = new System.Drawing.Drawing2D.GraphicsPath())
                    {
                        // The badge covers x 28..228 and y 176..236; its centre y of 206 is where
                        // the tag is drawn below.
                        RectangleF r = new RectangleF(28, 176, 200, 60);
                        // Each AddArc takes the ellipse's bounding box, so a 30px box gives
                        // corners with a 15px radius.
                        float rad = 30;
                        badge.AddArc(r.X, r.Y, rad, rad, 180, 90);
                        badge.AddArc(r.Right - rad, r.Y, rad, rad, 270, 90);
                        badge.AddArc(r.Right - rad, r.Bottom - rad, rad, rad, 0, 90);
                        badge.AddArc(r.X, r.Bottom - rad, rad, rad, 90, 90);
                        badge.CloseFigure();
                        // The alpha value of 225 keeps the badge slightly see-through over the
                        // icon.
                        using (SolidBrush fill = new SolidBrush(Color.FromArgb(225, 22, 27, 34)))
                            g.FillPath(fill, badge);
                    }
                    DrawTagText(g, tag, 1f, 206f);
                }
                return bmp;
            }
            catch { if (bmp != null) bmp.Dispose(); return null; }
        }

        public static Bitmap InstagramTagIcon(ServiceItem svc, string tag)
        {
            return TagIcon(svc, tag, "instagram_base.png");
        }

        /// <summary>
        /// Draws the tag centred on (127.5,<paramref name="centerY256"/>) of a
        /// canvas <paramref name="k"/>x the 256px design size. Latin text is
        /// converted to an outline path and scaled so a digit is 38px high and the
        /// whole tag at most 220px wide. Arabic script is shaped and centred natively.
        /// </summary>
        private static void DrawTagText(Graphics g, string text, float k, float centerY256)
        {
            string t = text ?? "";
            // A single character in the Arabic block U+0600..U+06FF sends the whole tag to native
            // shaping, since an outline path built from the glyphs would not join the letters.
            for (int i = 0; i < t.Length; i++)
            {
                char ch = t[i];
                if (ch >= '\u0600' && ch <= '\u06FF')
                {
                    DrawArabicTagText(g, text, k, centerY256);
                    return;
                }
            }

            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            FontFamily family;
            try { family = new FontFamily("Arial"); }
            catch { family = new FontFamily("Segoe UI"); }

            using (family)
            using (System.Drawing.Drawing2D.GraphicsPath textPath = new System.Drawing.Drawing2D.GraphicsPath())
            using (System.Drawing.Drawing2D.GraphicsPath digitBox = new System.Drawing.Drawing2D.GraphicsPath())
            {
                // Text is laid out at a fixed 100px and then scaled by a matrix, so only the
                // ratios of its bounds matter.
                textPath.AddString(text, family, (int)FontStyle.Bold, 100f,
                    PointF.Empty, StringFormat.GenericTypographic);
                // The height of '0' sets the digit size.
                digitBox.AddString("0", family, (int)FontStyle.Bold, 100f,
                    PointF.Empty, StringFormat.GenericTypographic);

                RectangleF tb = textPath.GetBounds();
                RectangleF db = digitBox.GetBounds();
                // A tag made only of whitespace has zero width, and in that case nothing is drawn.
                if (tb.Width <= 0 || db.Height <= 0) return;

                // Cap only the scale-up so short tags ("82S") match long ones,
                // keeping the intended ~38px digits; never let width overshoot.
                float scale = 38f * k / db.Height;
                // Example with k = 1: if '0' is 72px tall, scale = 38/72 ≈ 0.53; a tag 500px wide
                // would then be 264px, which is over 220, so scale becomes 220/500 = 0.44.
                if (tb.Width * scale > 220f * k) scale = 220f * k / tb.Width;

                using (System.Drawing.Drawing2D.Matrix m = new System.Drawing.Drawing2D.Matrix())
                {
                    // Transforms apply last-added-first: the path is first moved so its centre
                    // sits on the origin, then scaled, then moved to the target point.
                    m.Translate(127.5f * k, centerY256 * k);
                    m.Scale(scale, scale);
                    // Horizontal centring uses the text bounds, but vertical centring uses the
                    // digit '0' bounds, so letters that go above or below the line do not shift
                    // the baseline.
                    m.Translate(-(tb.X + tb.Width / 2f), -(db.Y + db.Height / 2f));
                    textPath.Transform(m);
                }
                g.FillPath(Brushes.White, textPath);
                return;
            }
        }

        private static void DrawArabicTagText(Graphics g, string text, float k, float centerY256)
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            using (StringFormat sf = new StringFormat(StringFormat.GenericTypographic))
            {
                // RightToLeft gives the correct order of Arabic runs, and NoWrap keeps the tag on
                // a single line.
                sf.FormatFlags |= StringFormatFlags.DirectionRightToLeft | StringFormatFlags.NoWrap;
                sf.Alignment = StringAlignment.Center;
                sf.LineAlignment = StringAlignment.Center;
                float px = 44f * k;
                Font tagFont = new Font("Segoe UI", px, FontStyle.Bold, GraphicsUnit.Pixel);
                try
                {
                    SizeF sz = g.MeasureString(text, tagFont, PointF.Empty, sf);
                    if (sz.Width > 220f * k)
                    {
                        // The font size is reduced in proportion so the measured width becomes
                        // about 220k; for example, 44px text measuring 264px wide becomes 44 *
                        // 220/264 ≈ 36.7px.
                        float f = px * (220f * k / sz.Width);
                        tagFont.Dispose();
                        tagFont = new Font("Segoe UI", f, FontStyle.Bold, GraphicsUnit.Pixel);
                    }
                    // The band is 80k tall and centred on centerY256 * k, and it spans the full
                    // canvas width so that the centre alignment lands on x = 128k.
                    RectangleF rf = new RectangleF(0, centerY256 * k - 40f * k, 256f * k, 80f * k);
                    g.DrawString(text, tagFont, Brushes.White, rf, sf);
                }
                finally { tagFont.Dispose(); }
            }
        }

        private static void DropBaseIfChanged(string baseName)
        {
            try
            {
                string path = BuiltInPath(baseName);
                // A missing template is stored as MinValue, so it becomes a change again once the
                // file shows up.
                DateTime stamp = path == null ? DateTime.MinValue
                    : System.IO.File.GetLastWriteTimeUtc(path);
                lock (_numberBases)
                {
                    DateTime seen;
                    // Only an unchanged stamp that has already been seen leaves the cache alone;
                    // the first call for any name always clears it.
                    if (_baseStamp.TryGetValue(baseName, out seen) && seen == stamp) return;
                    _baseStamp[baseName] = stamp;
                    Bitmap old;
                    if (_numberBases.TryGetValue(baseName, out old))
                    {
                        // The old bitmap is removed from the cache but not disposed; another
                        // thread may still be drawing from it after taking it out of the cache.
                        _numberBases.Remove(baseName);
                    }
                    // Clearing this lets a template that goes missing again be logged one more
                    // time.
                    _missingBaseLogged.Remove(baseName);
                }
            }
            catch { }
        }

        /// <summary>
        /// All three collections are guarded by locking _numberBases.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, System.Drawing.Bitmap> _numberBases = new System.Collections.Generic.Dictionary<string, System.Drawing.Bitmap>();
        private static readonly System.Collections.Generic.Dictionary<string, DateTime> _baseStamp = new System.Collections.Generic.Dictionary<string, DateTime>();

        private static readonly System.Collections.Generic.HashSet<string> _missingBaseLogged = new System.Collections.Generic.HashSet<string>();

        /// <summary>
        /// A WhatsApp service's template icon with the phone number's digits
        /// drawn in white on the badge. Returns the bare template when there are
        /// no digits, and null for custom icons or when the template is missing.
        /// Caller disposes the Bitmap.
        /// </summary>
        public static System.Drawing.Bitmap WhatsAppNumberIcon(ServiceItem svc, string digits)
        {
            return WhatsAppNumberIcon(svc, digits, null);
        }

        /// <summary>
        /// <paramref name="detectedBusiness"/> = the detected account kind (true
        /// business / false personal / null unknown). A chosen base template
        /// stored on the service wins over it; otherwise it outranks the icon
        /// name, which is used only when nothing was detected.
        /// </summary>
        public static System.Drawing.Bitmap WhatsAppNumberIcon(ServiceItem svc, string digits, System.Nullable<bool> detectedBusiness)
        {
            if (svc == null || svc.CustomIcon) return null;
            try
            {
                // The fallback to an empty string keeps the StartsWith checks below from meeting
                // null.
                string ip = System.IO.Path.GetFileName(ResolveIconPath(svc) ?? "") ?? "";
                bool stored = svc.IconChosen && (svc.BuiltInIcon ?? "").EndsWith("_base.png", System.StringComparison.OrdinalIgnoreCase);
                bool storedBiz = (svc.BuiltInIcon ?? "").StartsWith("whatsappbusiness", System.StringComparison.OrdinalIgnoreCase)
                    || ip.StartsWith("whatsappbusiness", System.StringComparison.OrdinalIgnoreCase);
                // Order of precedence: an explicitly chosen *_base.png wins, then a detected
                // account kind, then the guess from the icon name.
                bool useBusiness = stored ? storedBiz : (detectedBusiness ?? storedBiz);
                string baseFile = useBusiness ? "whatsappbusiness_base.png" : "whatsapp_base.png";
                DropBaseIfChanged(baseFile);

                Bitmap basePng;
                lock (_numberBases)
                {
                    if (!_numberBases.TryGetValue(baseFile, out basePng))
                    {
                        string p = BuiltInPath(baseFile);
                        if (p == null)
                        {
                            // A missing template is logged only once per name until its stamp
                            // changes.
                            if (_missingBaseLogged.Add(baseFile))
                                AppLog.Info("WhatsAppNumberIcon: template not found: "
                                    + System.IO.Path.Combine(BuiltInIconsFolder, baseFile));
                            return null;
                        }
                        using (System.IO.MemoryStream ms = new System.IO.MemoryStream(System.IO.File.ReadAllBytes(p)))
                        using (Image img = Image.FromStream(ms))
                            basePng = new Bitmap(img); // detach from file lock
                        _numberBases[baseFile] = basePng;
                    }
                }

                Bitmap bmp = new Bitmap(basePng.Width, basePng.Height, PixelFormat.Format32bppArgb);
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.DrawImage(basePng, 0, 0, basePng.Width, basePng.Height);
                    // The early return still hands back bmp, since leaving the using block only
                    // disposes the Graphics.
                    if (string.IsNullOrEmpty(digits)) return bmp; // no digits: base as-is
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;

                    float k = basePng.Width / 256f;
                    // Digits 38px high, centred at (127.5,191.5) of the 256px design.
                    float digitH = 38f * k;
                    float cx = 127.5f * k;
                    float cy = 191.5f * k;

                    FontFamily fam;
                    try { fam = new FontFamily("Arial"); }
                    catch { fam = new FontFamily("Segoe UI"); }
                    using (fam)
                    {
                        using (System.Drawing.Drawing2D.GraphicsPath nums = new System.Drawing.Drawing2D.GraphicsPath())
                        {
                            nums.AddString(digits, fam, (int)FontStyle.Bold, 100f, PointF.Empty,
                                StringFormat.GenericTypographic);
                            RectangleF b = nums.GetBounds();
                            if (b.Height <= 0) return bmp;
                            // Unlike DrawTagText, this scales on the full height of the digit
                            // string, and there is no width cap, so long numbers can run past the
                            // badge.
                            float s = digitH / b.Height;
                            using (System.Drawing.Drawing2D.Matrix mtx = new System.Drawing.Drawing2D.Matrix())
                            {
                                mtx.Translate(cx, cy);
                                mtx.Scale(s, s);
                                mtx.Translate(-(b.X + b.Width / 2f), -(b.Y + b.Height / 2f));
                                nums.Transform(mtx);
                            }
                            g.FillPath(Brushes.White, nums);
                        }
                    }
                }
                return bmp;
            }
            catch { return null; }
        }
    }
}
