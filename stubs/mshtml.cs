// Stand-in for MSHTML, Internet Explorer's document object model, which needs COM and Windows.
// The document is kept as text: the body, its bgcolor and its IMG tags are found by pattern.
// execCommand has no selection to act on: InsertImage appends to the body, SaveAs writes the file.
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace mshtml
{
    public interface IHTMLElement
    {
        string innerHTML { get; }
    }

    public class HTMLImg
    {
        private readonly HTMLDocumentClass document;
        private readonly int index;

        internal HTMLImg(HTMLDocumentClass document, int index) { this.document = document; this.index = index; }

        public string src
        {
            get { return document.ImageSource(index); }
            set { document.SetImageSource(index, value); }
        }
    }

    public class HTMLDocumentClass : IHTMLElement
    {
        private static readonly Regex Body = new Regex(@"<body\b[^>]*>(.*?)(</body>|$)", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex BodyColor = new Regex(@"(<body\b[^>]*?\bbgcolor\s*=\s*)(""[^""]*""|'[^']*'|[^\s>]*)", RegexOptions.IgnoreCase);
        private static readonly Regex ImageSrc = new Regex(@"(<img\b[^>]*?\bsrc\s*=\s*)(""[^""]*""|'[^']*'|[^\s>]*)", RegexOptions.IgnoreCase);

        private string html;

        public HTMLDocumentClass(string html)
        {
            this.html = Body.IsMatch(html) ? html : "<html><body>" + html + "</body></html>";
        }

        public string designMode { get; set; } = "Off";

        public object bgColor
        {
            get { Match m = BodyColor.Match(html); return m.Success ? m.Groups[2].Value.Trim('"', '\'') : ""; }
            set
            {
                if (BodyColor.IsMatch(html)) html = BodyColor.Replace(html, "${1}\"" + value + "\"", 1);
                else html = new Regex("<body", RegexOptions.IgnoreCase).Replace(html, "<body bgcolor=\"" + value + "\"", 1);
            }
        }

        public string innerHTML { get { return Body.Match(html).Groups[1].Value; } }

        public IHTMLElement IHTMLDocument2_get_body() { return this; }

        public IEnumerable<HTMLImg> images
        {
            get
            {
                List<HTMLImg> list = new List<HTMLImg>();
                int count = ImageSrc.Matches(innerHTML).Count;
                for (int i = 0; i < count; i++) list.Add(new HTMLImg(this, i));
                return list;
            }
        }

        public bool execCommand(string cmdID, bool showUI, object value)
        {
            if (cmdID == "InsertImage")
            {
                Match body = Body.Match(html);
                int end = body.Groups[1].Index + body.Groups[1].Length;
                html = html.Insert(end, "<IMG src=\"" + value + "\">");
            }
            else if (cmdID == "SaveAs")
                File.WriteAllText(value.ToString(), html);
            // Any command other than the two above does nothing, yet still returns true, unlike
            // MSHTML, which carries out commands such as Bold on the selection.
            return true;
        }

        private Match ImageMatch(int index)
        {
            Group body = Body.Match(html).Groups[1];
            Match m = ImageSrc.Match(html, body.Index, body.Length);
            for (int i = 0; i < index; i++) m = m.NextMatch();
            return m;
        }

        internal string ImageSource(int index) { return ImageMatch(index).Groups[2].Value.Trim('"', '\''); }

        internal void SetImageSource(int index, string value)
        {
            Group src = ImageMatch(index).Groups[2];
            html = html.Remove(src.Index, src.Length).Insert(src.Index, "\"" + value + "\"");
        }
    }
}
