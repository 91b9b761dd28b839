/*
 * Computes a scale factor once from the screen's horizontal DPI relative to 96, then uses it to
 * scale pixel values and whole forms.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TelmeTor.Services
{
    public static class DpiHelper
    {
        private static float _factor;

        public static float Factor
        {
            get
            {
                // The factor is worked out on first use and kept at least 1, so screens below 96
                // DPI never shrink layouts. At 144 DPI the factor is 1.5.
                if (_factor <= 0f)
                {
                    try
                    {
                        using (Graphics g = Graphics.FromHwnd(IntPtr.Zero))
                        {
                            _factor = g.DpiX / 96f;
                        }
                    }
                    catch
                    {
                        _factor = 1f;
                    }

                    if (_factor < 1f) _factor = 1f;
                }
                return _factor;
            }
        }

        public static int S(int value)
        {
            // The result is rounded to the nearest integer, with halves going to the even
            // neighbour. With a factor of 1.5, S(10) gives 15 and S(5) gives 8.
            return (int)Math.Round(value * Factor);
        }

        public static void ScaleForm(Control form)
        {
            // Forms are scaled only when the factor exceeds 1.01.
            if (Factor > 1.01f) form.Scale(new SizeF(Factor, Factor));
        }
    }
}
