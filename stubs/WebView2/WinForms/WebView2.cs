// Stand-in for Edge WebView2, which needs Windows: the control shows a page's text, with each
// <a href> as a link to click, and nothing of its script or styling.
using System.Collections.Generic;
using System.Drawing;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;
        private readonly LinkLabel page = new LinkLabel { Dock = DockStyle.Fill, ForeColor = Color.Gainsboro, LinkColor = Color.LightSkyBlue, UseMnemonic = false, Text = " " };

        public WebView2()
        {
            Controls.Add(page);
            page.LinkClicked += (sender, e) =>
            {
                string[] link = (string[])e.Link.LinkData;
                CoreWebView2.Follow(link[0], link[1]);
            };
        }

        public Color DefaultBackgroundColor
        {
            get { return BackColor; }
            set { BackColor = value; }
        }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            CoreWebView2 = new CoreWebView2 { Show = ShowPage };
            return Task.FromResult(0);
        }

        private void ShowPage(string html)
        {
            StringBuilder text = new StringBuilder();
            List<LinkLabel.Link> links = new List<LinkLabel.Link>();
            html = Regex.Replace(html, @"<(head|title|style|script)\b.*?</\1\s*>", "", Options);
            // Each match is a link, a tag (a block tag breaks the line) or text.
            foreach (Match m in Regex.Matches(html, @"<a\b([^>]*)>(.*?)</a\s*>|<(/?(?:p|div|h\d|br|li|tr)\b)?[^>]*>|[^<]+", Options))
            {
                if (m.Groups[2].Success)
                {
                    string label = Plain(m.Groups[2].Value);
                    string href = Attribute(m.Groups[1].Value, "href");
                    if (href != null && label.Length > 0)
                        links.Add(new LinkLabel.Link(text.Length, label.Length, new[] { href, Attribute(m.Groups[1].Value, "target") }));
                    text.Append(label);
                }
                else if (m.Groups[3].Success && text.Length > 0 && text[text.Length - 1] != '\n') text.Append('\n');
                // Spaces at the start of a line are dropped, as a browser does.
                else if (m.Value[0] != '<') text.Append(text.Length == 0 || text[text.Length - 1] == '\n' ? Plain(m.Value).TrimStart() : Plain(m.Value));
            }
            // Never empty: Mono's LinkLabel throws on a mouse move over an empty one.
            page.Text = text.Append(' ').ToString();
            page.Links.Clear();
            foreach (LinkLabel.Link link in links) page.Links.Add(link);
        }

        private static string Plain(string html)
        {
            return WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(html, "<[^>]*>", ""), @"\s+", " "));
        }

        private static string Attribute(string attributes, string name)
        {
            Match m = Regex.Match(attributes, @"\b" + name + @"\s*=\s*(?:""([^""]*)""|'([^']*)'|([^\s>]+))", Options);
            return m.Success ? WebUtility.HtmlDecode(m.Groups[1].Value + m.Groups[2].Value + m.Groups[3].Value) : null;
        }
    }
}
