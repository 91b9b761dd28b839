/*
 * Checks that unread counts are read from page titles and that a service button paints a red badge
 * only when it has unread messages, counted by pixel colour on a rendered bitmap.
 */
using System.Drawing;
using System.Windows.Forms;
using TelmeTor.Controls;
using TelmeTor.Models;
using TelmeTor.Services;
using Xunit;

namespace TelmeTor.Tests
{
    public class SidebarTests
    {
        /// <summary>
        /// Arabic-Indic and extended Arabic-Indic digits parse too, and 99+ counts as 99, while a
        /// bare number outside parentheses and a null title both give 0.
        /// </summary>
        [Theory]
        [InlineData("(3) WhatsApp", 3)]
        [InlineData("(١٢) واتساب", 12)]
        [InlineData("(۷) Instagram", 7)]
        [InlineData("Telegram (99+)", 99)]
        [InlineData("Inbox 2024 - Mail", 0)]
        [InlineData(null, 0)]
        public void UnreadCountIsReadFromThePageTitle(string title, int expected)
        {
            Assert.Equal(expected, UnreadParser.Parse(title));
        }

        [Fact]
        public void ServiceButtonDrawsTheBadgeOnlyWithUnreadMessages()
        {
            var svc = new ServiceItem { Id = "x", Name = "Mail", Url = "https://mail.example.org/", ColorHex = "#0000FF" };
            using (var button = new ServiceButton(svc))
            {
                Bitmap without = Draw(button);
                // The button's blue colour has no pixel red enough, so zero means no badge at all.
                Assert.Equal(0, CountBadgeRed(without));
                button.UnreadCount = 5;
                Bitmap with = Draw(button);
                Assert.True(CountBadgeRed(with) > 20);
            }
        }

        private static Bitmap Draw(Control c)
        {
            var bmp = new Bitmap(c.Width, c.Height);
            c.DrawToBitmap(bmp, new Rectangle(0, 0, c.Width, c.Height));
            return bmp;
        }

        private static int CountBadgeRed(Bitmap bmp)
        {
            int n = 0;
            for (int x = 0; x < bmp.Width; x++)
                for (int y = 0; y < bmp.Height; y++)
                {
                    Color p = bmp.GetPixel(x, y);
                    // Strong red with little green and blue; pure blue #0000FF fails on R alone.
                    if (p.R > 200 && p.G < 100 && p.B < 100) n++;
                }
            return n;
        }
    }
}
