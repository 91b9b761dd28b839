/*
 * Holds a help entry's title and body text as two public fields.
 */
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using TelmeTor.Services;

namespace TelmeTor
{
    public class HelpTopic
    {
        public string Title;
        public string Body;
    }
}
