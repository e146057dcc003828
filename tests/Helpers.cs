/*
 * Support for the SENDEMAIL tests. Repo finds the repository root by walking up from the test
 * binaries, hands out temporary folders and free loopback ports, and reaches non-public members by
 * reflection. SqlStandIn starts a Python SQL server process from stubs/ on one of those ports,
 * over a new SQLite file built from the SENDEMAIL schema, and offers parameterized query helpers
 * and a writer for the settings file frmMain reads. Dialogs polls on the UI thread to record and
 * answer modal forms. LineListener's background accept loop carries SmtpListener and Pop3Listener,
 * which speak just enough of each protocol to capture sent mail and serve one mailbox. Test
 * parallelization is off for the whole assembly, since the tests share one settings file and
 * startup folder.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using VparLib;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>The repository's folders, found from the test assembly's place.</summary>
    static class Repo
    {
        /// <summary>
        /// Computed once, when the class is first used, from the folder the test assembly runs in.
        /// </summary>
        public static readonly string Root = Find(AppDomain.CurrentDomain.BaseDirectory);

        /// <summary>
        /// Each pass moves to the parent folder and stops at the first one holding
        /// stubs/sqlserver.py; starting from a root/tests/bin/Debug folder it climbs three levels.
        /// </summary>
        static string Find(string dir)
        {
            while (!File.Exists(Path.Combine(dir, "stubs", "sqlserver.py"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }

        public static string TempDir()
        {
            // The "N" format writes the GUID as 32 hex digits without dashes, so every call makes
            // a new, empty folder; nothing here deletes it.
            string dir = Path.Combine(Path.GetTempPath(), "vpar-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static int FreePort()
        {
            // Port 0 lets the system pick an unused port; the listener is stopped once the number
            // is read, so the caller can bind that port itself.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public static object Call(object o, string method, params object[] args)
        {
            // Finds the method by name among public and non-public instance methods and unwraps
            // TargetInvocationException, so tests see the exception the method itself threw.
            try { return o.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public).Invoke(o, args); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }

        public static T Get<T>(object o, string field)
        {
            // Reads an instance field whether public or not and casts it to T; for a value-type
            // field T must be that exact type, because the value arrives boxed.
            return (T)o.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public).GetValue(o);
        }
    }

    /// <summary>The SQL Server stand-in from stubs/, on a free port with a fresh database.</summary>
    sealed class SqlStandIn : IDisposable
    {
        /// <summary>
        /// The server process, killed in Dispose.
        /// </summary>
        readonly Process process;
        public readonly int Port;
        public readonly string ConnectionString;
        /// <summary>
        /// Encrypts passwords with the key "Vpar" wherever this class or the tests store one for
        /// frmMain to read back.
        /// </summary>
        public readonly VparFunction Ftn = new VparFunction();

        /// <summary>
        /// A non-zero browserPort is passed to the script as --browser-port; the SQL Express test
        /// passes 1434, the well-known SQL Server Browser port.
        /// </summary>
        public SqlStandIn(int browserPort = 0)
        {
            Port = Repo.FreePort();
            string dir = Repo.TempDir();
            // The SQLite file lies in a new temporary folder, so every instance starts from an
            // empty database built from src/SENDEMAIL/schema.sql, with the sa/secret login that
            // ConnectionString uses.
            process = Process.Start(new ProcessStartInfo("python3",
                "\"" + Path.Combine(Repo.Root, "stubs", "sqlserver.py") + "\" --port " + Port + " --db \"" + Path.Combine(dir, "db.sqlite") +
                "\" --schema \"" + Path.Combine(Repo.Root, "src", "SENDEMAIL", "schema.sql") + "\" --user sa --password secret --browser-port " + browserPort)
            { UseShellExecute = false, RedirectStandardOutput = true });
            // Blocks until the process prints its first line, so nothing connects before that
            // point.
            process.StandardOutput.ReadLine();
            // The "host,port" form makes SqlClient connect over TCP to this process's own port.
            ConnectionString = "data source=127.0.0.1," + Port + ";initial catalog=VPAR;user id=sa;password=secret;";
        }

        static SqlCommand Command(SqlConnection cnn, string sql, object[] values)
        {
            SqlCommand command = new SqlCommand(sql, cnn);
            for (int i = 0; i < values.Length; i++) command.Parameters.AddWithValue("@p" + i, values[i]);
            return command;
        }

        /// <summary>
        /// Each call opens its own connection and closes it at the end of the using block.
        /// </summary>
        public void Exec(string sql, params object[] values)
        {
            using (SqlConnection cnn = new SqlConnection(ConnectionString))
            {
                cnn.Open();
                Command(cnn, sql, values).ExecuteNonQuery();
            }
        }

        public DataTable Rows(string sql, params object[] values)
        {
            DataTable dt = new DataTable();
            // Fill opens the still-closed connection itself and closes it again when done.
            using (SqlConnection cnn = new SqlConnection(ConnectionString))
                new SqlDataAdapter(Command(cnn, sql, values)).Fill(dt);
            return dt;
        }

        /// <summary>
        /// Returns the first column of the first row; an empty result makes Rows[0] throw.
        /// </summary>
        public object Value(string sql, params object[] values) { return Rows(sql, values).Rows[0][0]; }

        /// <summary>The settings file that frmMain reads, in the order its CreateSQLConnect gives.</summary>
        public void WriteSettings(string file, string server = null, string password = "secret", bool express = false)
        {
            File.WriteAllLines(file, new[] { server ?? "127.0.0.1," + Port, "VPAR", "sa", Ftn.Encrypt(password, "Vpar"), "1", "", "0", "", "", express ? "1" : "0" });
        }

        public void Dispose()
        {
            // Kill throws InvalidOperationException when the process has already ended, and that
            // is ignored; clearing the pools drops pooled connections to the killed server, so the
            // next test's server gets fresh ones.
            try { process.Kill(); } catch (InvalidOperationException) { }
            SqlConnection.ClearAllPools();
        }
    }

    /// <summary>
    /// Answers the modal dialogs that open on this thread, the topmost first: a handler may act on
    /// one (and returns true when it did; what opens a dialog it posts with BeginInvoke), the rest
    /// are closed. The texts they showed are kept.
    /// </summary>
    sealed class Dialogs : IDisposable
    {
        /// <summary>
        /// A WinForms timer ticks through the message loop of the thread that made it, so it keeps
        /// firing while a dialog's modal loop runs on the test thread.
        /// </summary>
        readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
        /// <summary>
        /// Holds each form whose texts were already recorded, because a dialog that stays open is
        /// met on several ticks.
        /// </summary>
        readonly HashSet<Form> seen = new HashSet<Form>();
        public readonly List<string> Texts = new List<string>();

        public Dialogs(Func<Form, bool> handler = null)
        {
            timer.Tick += (s, e) =>
            {
                // Open forms are listed in opening order, so the last modal one is the one opened
                // most recently.
                Form f = Application.OpenForms.Cast<Form>().LastOrDefault(x => x.Modal);
                if (f == null) return;
                // Besides the caption, every non-public string field of the form is recorded,
                // which catches a message the dialog keeps privately; null fields are kept too and
                // are skipped by Showed.
                if (seen.Add(f))
                    Texts.AddRange(new[] { f.Text }.Concat(f.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance)
                        .Where(x => x.FieldType == typeof(string)).Select(x => (string)x.GetValue(f))));
                // Closing ends the dialog's modal loop. A handler that returns true must close the
                // form itself, for example through the click it posts, or the same form is offered
                // to it again on the next tick.
                if (handler == null || !handler(f)) f.Close();
            };
            timer.Start();
        }

        /// <summary>
        /// A substring match against every recorded text.
        /// </summary>
        public bool Showed(string text) { return Texts.Any(t => t != null && t.Contains(text)); }

        /// <summary>
        /// Once disposed, modal forms that open later are neither recorded nor closed.
        /// </summary>
        public void Dispose() { timer.Dispose(); }

        /// <summary>
        /// Searches depth-first, testing a control before its children, and returns the first match
        /// or null when none matches.
        /// </summary>
        public static Control Find(Control parent, Func<Control, bool> match)
        {
            foreach (Control c in parent.Controls)
            {
                if (match(c)) return c;
                Control inner = Find(c, match);
                if (inner != null) return inner;
            }
            return null;
        }
    }

    /// <summary>A line-based server on a loopback port, one client at a time, until disposed.</summary>
    abstract class LineListener : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system choose; Port reads the chosen number back after Start.
        /// </summary>
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        protected LineListener()
        {
            listener.Start();
            // A background thread does not keep the test process alive after the run.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        void Serve()
        {
            try
            {
                // Clients are handled one after another: the next is accepted only after Talk
                // returns and the client is disposed. Stop in Dispose makes AcceptTcpClient throw
                // and the catch ends the loop; an exception from Talk ends it in the same way.
                while (true)
                    using (TcpClient client = listener.AcceptTcpClient())
                        Talk(new StreamReader(client.GetStream(), Encoding.ASCII),
                             new StreamWriter(client.GetStream(), Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" });
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Gets an ASCII reader and writer on the client's stream; the writer flushes after each
        /// write and ends lines with CRLF.
        /// </summary>
        protected abstract void Talk(StreamReader r, StreamWriter w);

        public void Dispose() { listener.Stop(); }
    }

    /// <summary>A small SMTP server on loopback that keeps what it receives.</summary>
    sealed class SmtpListener : LineListener
    {
        /// <summary>
        /// Mails and Recipients grow together under the lock on Mails: Recipients[i] holds the RCPT
        /// addresses of Mails[i].
        /// </summary>
        public readonly List<MimeKit.MimeMessage> Mails = new List<MimeKit.MimeMessage>();
        public readonly List<List<string>> Recipients = new List<List<string>>();
        /// <summary>
        /// Credentials from the last AUTH PLAIN, in the form "user password".
        /// </summary>
        public string Login;
        /// <summary>Recipients containing this text are refused (550).</summary>
        public string Refused = "refused@";

        protected override void Talk(StreamReader r, StreamWriter w)
        {
            w.WriteLine("220 test");
            List<string> to = new List<string>();
            string line;
            while ((line = r.ReadLine()) != null)
            {
                // Commands are matched case-insensitively; MAIL, RSET, NOOP and any other unlisted
                // command just get 250, and EHLO advertises only AUTH PLAIN.
                string cmd = line.ToUpperInvariant();
                if (cmd.StartsWith("EHLO")) w.WriteLine("250-test\r\n250 AUTH PLAIN");
                else if (cmd.StartsWith("AUTH PLAIN"))
                {
                    Login = Encoding.UTF8.GetString(Convert.FromBase64String(line.Substring(11).Trim())).Replace('\0', ' ').Trim();
                    w.WriteLine("235 ok");
                }
                else if (cmd.StartsWith("RCPT") && Refused != null && line.Contains(Refused)) w.WriteLine("550 no such user");
                else if (cmd.StartsWith("RCPT")) { to.Add(line.Split('<', '>')[1]); w.WriteLine("250 ok"); }
                else if (cmd == "DATA")
                {
                    w.WriteLine("354 go");
                    // Collects lines until a lone dot; a line starting with ".." loses its first
                    // dot, and every line gets its CRLF back.
                    StringBuilder data = new StringBuilder();
                    while ((line = r.ReadLine()) != ".") data.Append(line.StartsWith("..") ? line.Substring(1) : line).Append("\r\n");
                    lock (Mails)
                    {
                        // MimeKit parses the collected text as one complete message.
                        Mails.Add(MimeKit.MimeMessage.Load(new MemoryStream(Encoding.ASCII.GetBytes(data.ToString()))));
                        Recipients.Add(to);
                    }
                    // A new list, so the stored list belongs to this message alone and the next
                    // message in the same session starts empty.
                    to = new List<string>();
                    w.WriteLine("250 ok");
                }
                else if (cmd == "QUIT") { w.WriteLine("221 bye"); break; }
                else w.WriteLine("250 ok");
            }
        }
    }

    /// <summary>A small POP3 server on loopback with one mailbox that takes APOP alone.</summary>
    sealed class Pop3Listener : LineListener
    {
        /// <summary>
        /// The only name and password that APOP accepts.
        /// </summary>
        readonly string user, password;
        /// <summary>
        /// Raw message texts with CRLF line ends; POP message number n is Messages[n - 1].
        /// </summary>
        public readonly List<string> Messages = new List<string>();

        public Pop3Listener(string user, string password)
        {
            this.user = user;
            this.password = password;
        }

        protected override void Talk(StreamReader r, StreamWriter w)
        {
            // The angle-bracket stamp in the greeting, new for each session, is what the APOP
            // digest is built on.
            string stamp = "<" + Environment.TickCount + ".1@test>";
            w.WriteLine("+OK ready " + stamp);
            HashSet<int> deleted = new HashSet<int>();
            string line;
            while ((line = r.ReadLine()) != null)
            {
                string[] words = line.Split(' ');
                switch (words[0].ToUpperInvariant())
                {
                    case "APOP":
                        // Lowercase hex MD5 of the stamp followed by the password, the form APOP
                        // expects.
                        string digest = string.Concat(MD5.Create().ComputeHash(Encoding.ASCII.GetBytes(stamp + password)).Select(b => b.ToString("x2")));
                        // A mismatch only answers -ERR; the session goes on.
                        w.WriteLine(words[1] == user && words[2] == digest ? "+OK" : "-ERR denied");
                        break;
                    case "STAT":
                        // The message count and the total length of all messages in characters.
                        w.WriteLine("+OK " + Messages.Count + " " + Messages.Sum(m => m.Length));
                        break;
                    case "RETR":
                        // A multi-line reply: lines beginning with a dot get one more, and a lone
                        // dot ends the reply.
                        w.WriteLine("+OK\r\n" + string.Join("\r\n", Messages[int.Parse(words[1]) - 1].Split(new[] { "\r\n" }, StringSplitOptions.None)
                            .Select(l => l.StartsWith(".") ? "." + l : l)) + "\r\n.");
                        break;
                    case "DELE":
                        // Only marks the message; removal waits for QUIT, so a session that ends
                        // without QUIT deletes nothing.
                        deleted.Add(int.Parse(words[1]) - 1);
                        w.WriteLine("+OK");
                        break;
                    case "NOOP":
                        w.WriteLine("+OK");
                        break;
                    case "QUIT":
                        // Removes from the highest index down, so earlier removals do not shift
                        // indexes still pending; marks {0, 2} remove index 2 first, then 0.
                        lock (Messages)
                            foreach (int i in deleted.OrderByDescending(i => i)) Messages.RemoveAt(i);
                        w.WriteLine("+OK");
                        break;
                    default:
                        w.WriteLine("-ERR");
                        break;
                }
                // QUIT ends the session after its reply.
                if (words[0].ToUpperInvariant() == "QUIT") break;
            }
        }
    }
}
