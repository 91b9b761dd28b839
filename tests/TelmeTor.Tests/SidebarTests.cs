using System.Drawing;
using System.IO;
using System.Collections.Generic;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Windows.Forms;
using TelmeTor.Controls;
using TelmeTor.Models;
using TelmeTor.Services;
using Xunit;

namespace TelmeTor.Tests
{
    public class SidebarTests
    {
        [Theory]
        [InlineData("(3) WhatsApp", 3)]
        [InlineData("(١٢) واتساب", 12)]
        [InlineData("(۷) Instagram", 7)]
        [InlineData("Telegram (99+)", 99)]
        [InlineData("WhatsApp", 0)]
        [InlineData("Inbox 2024 - Mail", 0)]
        [InlineData(null, 0)]
        public void UnreadCountIsReadFromThePageTitle(string title, int expected)
        {
            Assert.Equal(expected, UnreadParser.Parse(title));
        }

        [Fact]
        public void SavedRepliesAreSentUnderTheNamesThePageReads()
        {
            var env = new QuickReplyEnvelope
            {
                Items = new List<QuickReplyDto> { new QuickReplyDto { T = "Hi", S = "/hi", X = "Hello!" } },
                Header = "h1",
                Rtl = true
            };
            using (var ms = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(QuickReplyEnvelope)).WriteObject(ms, env);
                string json = Encoding.UTF8.GetString(ms.ToArray());
                Assert.Contains("\"asphubQR\":[{", json);
                Assert.Contains("\"t\":\"Hi\"", json);
                Assert.Contains("\"s\":\"\\/hi\"", json);
                Assert.Contains("\"x\":\"Hello!\"", json);
                Assert.Contains("\"h\":\"h1\"", json);
                Assert.Contains("\"rtl\":true", json);
            }
        }

        [Fact]
        public void ServiceButtonDrawsTheBadgeOnlyWithUnreadMessages()
        {
            var svc = new ServiceItem { Id = "x", Name = "Mail", Url = "https://mail.example.org/", ColorHex = "#0000FF" };
            using (var button = new ServiceButton(svc))
            {
                Bitmap without = Draw(button);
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
                    if (p.R > 200 && p.G < 100 && p.B < 100) n++;
                }
            return n;
        }
    }
}
