/*
 * Checks ThemeManager's lookup, cycling and colour mixing, and that a section dialog and a context
 * menu with a submenu take the colours of the current theme.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using TelmeTor.Forms;
using TelmeTor.Models;
using TelmeTor.Services;
using Xunit;

namespace TelmeTor.Tests
{
    public class ThemeTests
    {
        [Fact]
        public void UnknownKeyFallsBackAndNextCyclesPastTheLast()
        {
            Assert.Equal(new[] { "Light", "Dark", "Slate" }, ThemeManager.All.Select(t => t.Key));
            // An unknown key and null both give the Dark instance itself, and the next line shows
            // that lookup ignores case.
            Assert.Same(ThemeManager.Get("Dark"), ThemeManager.Get("no such theme"));
            Assert.Same(ThemeManager.Get("Dark"), ThemeManager.Get(null));
            Assert.Same(ThemeManager.All[2], ThemeManager.Get("slate"));
            // Next wraps from the last theme back to the first.
            Assert.Same(ThemeManager.All[0], ThemeManager.Next(ThemeManager.All[2]));
            Assert.Same(ThemeManager.All[2], ThemeManager.Next(ThemeManager.All[1]));
            // A quarter of the way from 0 to 255 is 63.75, which comes out as 63.
            Assert.Equal(Color.FromArgb(63, 63, 63), ThemeManager.MixColors(Color.Black, Color.White, 0.25f));
        }

        [Fact]
        public void DialogAndMenuTakeTheCurrentTheme()
        {
            // Current is shared static state, so it is restored in finally.
            Theme before = ThemeManager.Current;
            try
            {
                Theme t = ThemeManager.Get("Light");
                ThemeManager.Current = t;
                var services = new List<ServiceItem> { new ServiceItem { Id = "a", Name = "WhatsApp", Url = "https://web.whatsapp.com/" } };
                using (var form = new SectionEditForm("Section", "Sales", true, false, services, new List<WorkspaceItem>(), null))
                using (var menu = new ContextMenuStrip())
                {
                    form.Show();
                    // Showing the form and pumping pending messages lets it finish loading before
                    // its colours are read.
                    Application.DoEvents();
                    Assert.Equal(t.DialogBack, form.BackColor);
                    // AllControls walks depth-first, so these are the first TextBox and the first
                    // Button in control order.
                    TextBox name = AllControls(form).OfType<TextBox>().First();
                    Assert.Equal(t.InputBack, name.BackColor);
                    Assert.Equal(t.InputFore, name.ForeColor);
                    Button ok = AllControls(form).OfType<Button>().First();
                    Assert.Equal(FlatStyle.Flat, ok.FlatStyle);
                    Assert.Equal(t.ButtonBack, ok.BackColor);

                    // The submenu checks that ApplyToMenu also reaches drop-down items, not only
                    // the top level.
                    var sub = new ToolStripMenuItem("more");
                    sub.DropDownItems.Add("inner");
                    menu.Items.Add("first");
                    menu.Items.Add(sub);
                    ThemeManager.ApplyToMenu(menu, t);
                    Assert.Equal(t.DialogBack, menu.BackColor);
                    Assert.Equal(t.DialogFore, menu.Items[0].ForeColor);
                    Assert.Equal(t.DialogBack, sub.DropDown.BackColor);
                    Assert.Equal(t.DialogFore, sub.DropDownItems[0].ForeColor);
                    form.Close();
                }
            }
            finally { ThemeManager.Current = before; }
        }

        /// <summary>
        /// Yields each descendant lazily, a parent before its own children.
        /// </summary>
        internal static IEnumerable<Control> AllControls(Control root)
        {
            foreach (Control c in root.Controls)
            {
                yield return c;
                foreach (Control d in AllControls(c)) yield return d;
            }
        }
    }
}
