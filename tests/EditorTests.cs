/*
 * Drives VparHtmlEditor hosted on a shown Form through its public members, its toolbar and its
 * private menu items, against the mshtml and Chilkat classes, and checks the exact HTML text it
 * produces. xUnit builds a fresh instance for each test, so each test gets its own temp folder,
 * host form and editor. Dispose closes the form and removes the shared ATTACHMENTS folder. File
 * dialogs are answered by handlers that ChooseFile builds and Dialogs receives, and Toolbar clicks
 * a button found by its tag.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Windows.Forms;
using VparControls;
using Xunit;

namespace Tests
{
    /// <summary>VparHtmlEditor on a Form, as a host program puts it.</summary>
    public class EditorTests : IDisposable
    {
        /// <summary>
        /// Any trailing backslash is trimmed before a forward slash is added, so this names the
        /// same folder whichever way StartupPath ends; FileHelpers creates the folder and Dispose
        /// deletes it.
        /// </summary>
        static readonly string Attachments = Application.StartupPath.TrimEnd('\\') + "/ATTACHMENTS";
        readonly string dir = Repo.TempDir();
        readonly Form host = new Form();
        readonly VparHtmlEditor editor = new VparHtmlEditor { Dock = DockStyle.Fill };

        public EditorTests()
        {
            host.Controls.Add(editor);
            host.Show();
            // Lets the form handle the messages from showing before any test acts on the editor.
            Application.DoEvents();
        }

        public void Dispose()
        {
            host.Close();
            if (Directory.Exists(Attachments)) Directory.Delete(Attachments, true);
        }

        string Image(string name)
        {
            string path = Path.Combine(dir, name);
            using (Bitmap b = new Bitmap(4, 4)) b.Save(path);
            return path;
        }

        /// <summary>
        /// Returns a handler for a file dialog: it types the path into the editable combo box and
        /// clicks Open, or returns false if the form lacks either control. The click is posted with
        /// BeginInvoke, so it runs after the handler returns rather than inside it.
        /// </summary>
        Func<Form, bool> ChooseFile(string path)
        {
            return f =>
            {
                Control name = Dialogs.Find(f, c => c is ComboBox && ((ComboBox)c).DropDownStyle != ComboBoxStyle.DropDownList);
                Control open = Dialogs.Find(f, c => c is Button && c.Text == "Open");
                if (name == null || open == null) return false;
                name.Text = path;
                f.BeginInvoke(new Action(((Button)open).PerformClick));
                return true;
            };
        }

        void Toolbar(string tag)
        {
            // Single fails the test if no button, or more than one, carries the tag; OnButtonClick
            // raises the toolbar's ButtonClick event as a user click would.
            ToolBarButton button = editor.ToolBar.Buttons.Cast<ToolBarButton>().Single(b => (string)b.Tag == tag);
            Repo.Call(editor.ToolBar, "OnButtonClick", new ToolBarButtonClickEventArgs(button));
        }

        [Fact]
        public void ExampleShowsTheEditorWithItsToolbar()
        {
            VparHtmlEditor inside = null;
            Timer close = new Timer { Interval = 300 };
            close.Tick += (s, e) =>
            {
                close.Stop();
                Form shown = Application.OpenForms.Cast<Form>().Single(f => f.Text == "VparHtmlEditor");
                inside = shown.Controls.OfType<VparHtmlEditor>().Single();
                Assert.Contains("<P>&nbsp;</P>", inside.Html);
                shown.Close();
            };
            close.Start();
            // Main blocks in Application.Run. The timer fires inside that loop after 300 ms,
            // checks the window it finds by title and closes it, which ends Main so the button
            // count can be checked. Main is private, so the lookup asks for NonPublic.
            Type.GetType("EditorExample.Program, EditorExample").GetMethod("Main", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).Invoke(null, null);
            Assert.Equal(28, inside.ToolBar.Buttons.Count);
        }

        [Fact]
        public void NewDocumentTemplateFileAndAddressReadBackThroughHtml()
        {
            using (Dialogs dialogs = new Dialogs())
            {
                string logo = Image("logo.png"), sign = Image("sign.png");
                editor.CreateNewDocument(logo, sign);
                Assert.Equal("<html><body bgColor=\"#ffffff\"><IMG src=\"" + logo + "\"><HR><P>&nbsp;</P><P>&nbsp;</P><HR><IMG src=\"" + sign + "\"></body></html>", editor.Html);

                editor.LoadTemplate("<html><body bgcolor=\"#eeeeee\"><p>Mẫu _#KH</p></body></html>");
                // The template's lower-case bgcolor comes back as bgColor, with its value kept.
                Assert.Equal("<html><body bgColor=\"#eeeeee\"><p>Mẫu _#KH</p></body></html>", editor.Html);

                string file = Path.Combine(dir, "page.html");
                File.WriteAllText(file, "<html><body><p>Tệp</p></body></html>");
                editor.LoadFile(file);
                Assert.Contains("<p>Tệp</p>", editor.Html);
                // A file loaded this way is left with editing turned off.
                Assert.Equal("Off", ((mshtml.HTMLDocumentClass)editor.WebZALBEFEN.Document).designMode);

                int port = Repo.FreePort();
                using (HttpListener http = new HttpListener())
                {
                    http.Prefixes.Add("http://127.0.0.1:" + port + "/");
                    http.Start();
                    // The listener answers only one request; the check after the using block
                    // relies on the page having been fetched before the listener is disposed.
                    http.BeginGetContext(r =>
                    {
                        HttpListenerContext c = http.EndGetContext(r);
                        byte[] page = Encoding.UTF8.GetBytes("<html><body><p>Từ mạng</p></body></html>");
                        c.Response.ContentType = "text/html; charset=utf-8";
                        c.Response.OutputStream.Write(page, 0, page.Length);
                        c.Response.Close();
                    }, null);
                    editor.LoadFromHttp("http://127.0.0.1:" + port + "/mau.html");
                }
                Assert.Contains("<p>Từ mạng</p>", editor.Html);
                // An editor that was never placed on a form still holds a default document with an
                // empty paragraph.
                using (VparHtmlEditor notShown = new VparHtmlEditor())
                    Assert.Contains("<P>&nbsp;</P>", notShown.Html);
                Assert.Empty(dialogs.Texts);
            }
        }

        [Fact]
        public void ToolbarAndMenusInsertSaveOpenAndSwitchEditMode()
        {
            Toolbar("NEW");
            string picture = Image("picture.png"), created = editor.Html;
            using (new Dialogs(ChooseFile(picture)))
                Toolbar("OPEN");
            // The chosen picture is appended just before </body>; the second OPEN, run with no
            // handler, must leave the document unchanged.
            Assert.Equal(created.Replace("</body>", "<IMG src=\"" + picture + "\"></body>"), editor.Html);
            string withPicture = editor.Html;
            using (new Dialogs())
                Toolbar("OPEN");
            Assert.Equal(withPicture, editor.Html);
            using (new Dialogs(ChooseFile(picture)))
                Repo.Get<MenuItem>(editor, "menuItem11").PerformClick();
            Assert.Contains("<P>&nbsp;</P><IMG src=\"" + picture + "\"><IMG src=\"" + picture + "\">", editor.Html);

            Toolbar("SAVEAS");
            // This runs with no dialog handler; the saved text is read back from WebFile.
            Assert.Contains(picture, File.ReadAllText(editor.WebFile));

            string page = Path.Combine(dir, "open.html");
            File.WriteAllText(page, "<html><body><p>Mở</p></body></html>");
            using (new Dialogs(ChooseFile(page)))
                Toolbar("OPENFILE");
            Assert.Equal(page, editor.WebFile);
            Assert.Contains("<p>Mở</p>", editor.Html);

            MenuItem mode = Repo.Get<MenuItem>(editor, "menuItem14");
            mode.PerformClick();
            Assert.Equal("Off", ((mshtml.HTMLDocumentClass)editor.WebZALBEFEN.Document).designMode);
            Assert.Equal("Trạng thái: không chỉnh sửa", mode.Text);
            mode.PerformClick();
            Assert.Equal("On", ((mshtml.HTMLDocumentClass)editor.WebZALBEFEN.Document).designMode);
            // An unrecognised value such as "anything" turns design mode Off.
            editor.WebDesignMode = "anything";
            Assert.Equal("Off", ((mshtml.HTMLDocumentClass)editor.WebZALBEFEN.Document).designMode);
        }

        [Fact]
        public void EmbeddedImagesBecomeRelatedFilesNamedByCid()
        {
            string picture = Image("my picture.png");
            editor.LoadTemplate("<html><body><p>Ảnh</p><IMG src=\"" + picture + "\"><IMG src=\"http://example.test/remote.png\"></body></html>");
            Chilkat.Email email = null;
            // email starts as null and is set by the call; only the local picture, whose name
            // contains a space, becomes a related part, while the remote address stays as written.
            string html = editor.GetHtmlEmbedded(ref email);
            email.SetHtmlBody(html);
            MimeKit.MimeEntity related = email.ToMimeMessage().BodyParts.Single(p => p.ContentId != null);
            Assert.Contains("<IMG src=\"cid:" + related.ContentId + "\">", html);
            Assert.Contains("http://example.test/remote.png", html);

            MimeKit.MimeMessage message = editor.GetEmailEmbedded().ToMimeMessage();
            related = message.BodyParts.Single(p => p.ContentId != null);
            // The template had no bgcolor, yet the mailed body carries an empty bgColor attribute.
            Assert.Equal("<html><body bgColor=\"\"><p>Ảnh</p><IMG src=\"cid:" + related.ContentId + "\"><IMG src=\"http://example.test/remote.png\"></body></html>", message.HtmlBody);
        }

        [Fact]
        public void FileHelpers()
        {
            string taken = Path.Combine(dir, "a.txt");
            // Filename returns a free path unchanged and a taken one with a number before the
            // extension, while SaveTextToFile overwrites the same path.
            Assert.Equal(taken, editor.Filename(taken));
            Assert.Equal(taken, editor.SaveTextToFile(taken, "một"));
            Assert.Equal("một", File.ReadAllText(taken));
            Assert.Equal(Path.Combine(dir, "a1.txt"), editor.Filename(taken));
            Assert.Equal(taken, editor.SaveTextToFile(taken, "hai"));
            Assert.Equal("hai", File.ReadAllText(taken));

            string found = null;
            Assert.True(editor.FileExistDoithumuc(taken, ref found));
            Assert.Equal(taken, found);
            // A plain missing path gives false and sets found to ""; a missing path whose folder
            // is ATTACHMENTS is looked up in the program's own ATTACHMENTS folder, and found gets
            // that path with backslashes.
            Assert.False(editor.FileExistDoithumuc(Path.Combine(dir, "none.txt"), ref found));
            Assert.Equal("", found);
            Directory.CreateDirectory(Attachments);
            File.WriteAllText(Attachments + "/B.TXT", "x");
            Assert.True(editor.FileExistDoithumuc("D:\\old\\ATTACHMENTS\\B.TXT", ref found));
            Assert.Equal(Application.StartupPath.TrimEnd('\\') + "\\ATTACHMENTS\\B.TXT", found);

            string sub = Path.Combine(dir, "sub", "dir");
            // DirExists creates the missing nested folders and then reports true.
            Assert.True(editor.DirExists(sub) && Directory.Exists(sub));
        }
    }
}
