/*
 * Tests the panel end to end through what a user sees. Each test writes an ini, builds the form,
 * and reads its console text, status strip and button panel while WaitFor pumps the message loop.
 * Connection tests bind a TcpListener on a free loopback port before the form opens, accept the
 * panel's client, and gather its bytes through Received. The static data folder is shared by every
 * test. Dispose removes the form, both sockets and the ini, so no test inherits another's file.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace tcpCommandPanel.Tests
{
    // Drives the real FPanel as a user does: an ini in LocalApplicationData (XDG_DATA_HOME under
    // Mono, pointed at a temporary folder), the form's own controls, and a TcpListener as the host.
    public class FPanelTests : IDisposable
    {
        /// <summary>
        /// The Guid keeps each run's folder apart, while all tests in the class share it because
        /// the field is static.
        /// </summary>
        static readonly string dataHome = Path.Combine(Path.GetTempPath(), "tcpCommandPanel.Tests." + Guid.NewGuid());
        static readonly string iniPath = Path.Combine(dataHome, "TcpIpCommandInterface.ini");

        FPanel panel;
        TcpListener listener;
        TcpClient host;
        readonly StringBuilder received = new StringBuilder();

        /// <summary>
        /// A static constructor runs before the first instance, so the variable is set before any
        /// test creates an FPanel.
        /// </summary>
        static FPanelTests()
        {
            Directory.CreateDirectory(dataHome);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
        }

        /// <summary>
        /// xUnit makes a new instance per test and disposes it afterwards, so fields are null when
        /// a test never opened that piece.
        /// </summary>
        public void Dispose()
        {
            if (panel != null) panel.Dispose();
            if (host != null) host.Close();
            if (listener != null) listener.Stop();
            File.Delete(iniPath);
        }

        // A free port for a test host.
        static int FreePort()
        {
            // Starts at a random port from 20000 to 31999 and moves upward until a probe listener
            // can bind, then releases it for the test to reuse.
            for (int port = new Random().Next(20000, 32000); ; port++)
            {
                var probe = new TcpListener(IPAddress.Loopback, port);
                try { probe.Start(); probe.Stop(); return port; }
                catch (SocketException) { }
            }
        }

        static string Ini(int port, string buttons)
        {
            // Ini(5025, "") yields the host line, the font-size line and a blank line, so button
            // entries always follow a valid header.
            return "$! host 127.0.0.1 port " + port + "\r\n$! btnFontSize 10\r\n\r\n" + buttons;
        }

        FPanel Open(string ini)
        {
            // The file must exist before the constructor, since tests read the status straight
            // after Open without waiting.
            File.WriteAllText(iniPath, ini);
            panel = new FPanel();
            panel.Show();
            return panel;
        }

        /// <summary>
        /// The true argument searches nested controls too; indexing [0] throws when no control has
        /// that name.
        /// </summary>
        T Find<T>(string name) where T : Control { return (T)panel.Controls.Find(name, true)[0]; }
        string ConsoleText { get { return Find<TextBox>("aConsole").Text; } }
        string Status { get { return Find<StatusStrip>("statusStrip1").Items[0].Text; } }
        /// <summary>
        /// Only Button children count, in the panel's control order, which the layout test compares
        /// with the order in the file.
        /// </summary>
        Button[] Buttons { get { return Find<Panel>("pn_Buttons").Controls.OfType<Button>().ToArray(); } }

        /// <summary>
        /// DoEvents lets the form's timers and marshalled callbacks run on this thread while
        /// waiting; WaitFor(() =&gt; false, n) serves as a pumped pause.
        /// </summary>
        static bool WaitFor(Func<bool> condition, int milliseconds)
        {
            var until = DateTime.Now.AddMilliseconds(milliseconds);
            while (!condition())
            {
                if (DateTime.Now > until) return false;
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return true;
        }

        // Pumps the form while the host collects what the panel sends.
        string Received()
        {
            // Reads only bytes already available, so it never blocks, and appends them, so
            // repeated calls build up everything sent so far.
            if (host != null && host.Available > 0)
            {
                var buffer = new byte[host.Available];
                int length = host.GetStream().Read(buffer, 0, buffer.Length);
                received.Append(Encoding.ASCII.GetString(buffer, 0, length));
            }
            return received.ToString();
        }

        void Listen(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
        }

        // Opens the panel on a listening host and waits for its connection.
        void OpenConnected(string buttons)
        {
            int port = FreePort();
            Listen(port);
            Open(Ini(port, buttons));
            // Pending turns true once the panel's connect attempt reaches the listener; the
            // console text explains a failure.
            Assert.True(WaitFor(() => listener.Pending(), 5000), ConsoleText);
            host = listener.AcceptTcpClient();
            // Accepting alone is not enough; the status shows the panel has also handled its side
            // of the connection.
            Assert.True(WaitFor(() => Status == "Connected", 2000), Status);
        }

        [Fact]
        public void FindsAndReadsTheIni()
        {
            Open(Ini(5025, "$! btnCaption \"One\"\r\nassign \"A\"\r\n"));

            // The expected path joins folder and file name with a backslash, as the panel prints
            // it.
            Assert.Contains("Working with:\r\n" + dataHome + "\\TcpIpCommandInterface.ini", ConsoleText);
            Assert.Contains("Host: 127.0.0.1 port: 5025", ConsoleText);
            Assert.Equal("Ini file successfully read.", Status);
        }

        [Fact]
        public void LaysOutOneButtonPerEntryInFileOrder()
        {
            Open(Ini(5025,
                "$! btnCaption \"Red\" btnColor \"255,0,0\"\r\nassign \"R\"\r\n" +
                "$! btnCaption \"Plain\"\r\nassign \"P\"\r\n" +
                "$! btnCaption \"Blue\" btnColor \"0,0,255\"\r\nassign \"B\"\r\n"));

            Assert.Equal(new[] { "Red", "Plain", "Blue" }, Buttons.Select(b => b.Text));
            Assert.Equal(Color.FromArgb(255, 0, 0), Buttons[0].BackColor);
            // A button without btnColor keeps the default Button background.
            Assert.Equal(new Button().BackColor, Buttons[1].BackColor);
            Assert.Equal(Color.FromArgb(0, 0, 255), Buttons[2].BackColor);
        }

        [Fact]
        public void RetriesTheConnectionUntilTheHostListens()
        {
            int port = FreePort();
            Open(Ini(port, "$! btnCaption \"One\"\r\nassign \"A\"\r\n"));

            // Nothing listens yet, so the first attempt fails and is logged with host and port.
            Assert.True(WaitFor(() => ConsoleText.Contains("Could not connect to : 127.0.0.1 , Port: " + port), 5000), ConsoleText);
            Assert.Equal("Connection to host failed ! (Try 1)", Status);

            // The test does nothing more after this, so reaching Connected shows the panel retries
            // by itself.
            Listen(port);
            Assert.True(WaitFor(() => Status == "Connected", 5000), Status);
        }

        [Fact]
        public void ClickSendsTheButtonsCommandsInOrder()
        {
            OpenConnected("$! btnCaption \"One\"\r\nassign \"A\"\r\n" +
                "$! btnCaption \"Two\"\r\nassign \"B 1\"\r\nignored line\r\nassign \"say 'hi'\"\r\n");

            Buttons[1].PerformClick();

            // 15 bytes is "B 1\r\n" (5) plus "say \"hi\"\r\n" (10): only Two's assign lines, with
            // single quotes turned into double quotes and the other line skipped.
            Assert.True(WaitFor(() => Received().Length >= 15, 3000), Received());
            Assert.Equal("B 1\r\nsay \"hi\"\r\n", Received());
            Assert.Contains(" -> B 1", ConsoleText);
            Assert.Contains(" -> say \"hi\"", ConsoleText);
        }

        [Fact]
        public void PrintsServerAnswersOnlyWhileShown()
        {
            OpenConnected("$! btnCaption \"One\"\r\nassign \"A\"\r\n");
            var stream = host.GetStream();

            // Seven bytes are exactly "first\r\n".
            stream.Write(Encoding.ASCII.GetBytes("first\r\n"), 0, 7);
            Assert.True(WaitFor(() => ConsoleText.Contains("<- first"), 3000), ConsoleText);

            Find<CheckBox>("cB_printServerResponse").Checked = false;
            stream.Write(Encoding.ASCII.GetBytes("second\r\n"), 0, 8);
            // While the box is unchecked, the answer must not appear within 1.5 seconds.
            Assert.False(WaitFor(() => ConsoleText.Contains("second"), 1500));

            Find<CheckBox>("cB_printServerResponse").Checked = true;
            // Checking the box again prints the held answer, so answers received meanwhile are
            // kept.
            Assert.True(WaitFor(() => ConsoleText.Contains("<- second"), 3000), ConsoleText);
        }

        [Fact]
        public void AutoClickingSendsEachButtonInTurnUntilStopped()
        {
            OpenConnected("$! btnCaption \"One\"\r\nassign \"A\"\r\n$! btnCaption \"Two\"\r\nassign \"B\"\r\n");
            var autoClicking = Find<CheckBox>("cB_autoClicking");

            Find<TextBox>("tB_timerButtonSwitch").Text = "1";
            autoClicking.Checked = true;
            // Nine bytes are three 3-byte commands; "A, B, A" shows the clicking wraps back to the
            // first button after the last.
            Assert.True(WaitFor(() => Received().Length >= 9, 5000), Received());
            Assert.StartsWith("A\r\nB\r\nA\r\n", Received());

            autoClicking.Checked = false;
            // A short pause lets sends already under way arrive before the snapshot, and the next
            // 1.5 seconds must add nothing.
            WaitFor(() => false, 200);
            string sent = Received();
            WaitFor(() => false, 1500);
            Assert.Equal(sent, Received());
        }

        [Fact]
        public void AutoClickingWithoutButtonsClicksNothing()
        {
            // An empty button section leaves no commands, yet enabling auto-clicking must neither
            // fail nor uncheck itself.
            Open(Ini(5025, ""));
            var autoClicking = Find<CheckBox>("cB_autoClicking");

            Find<TextBox>("tB_timerButtonSwitch").Text = "1";
            autoClicking.Checked = true;
            WaitFor(() => false, 1500);

            Assert.True(autoClicking.Checked);
            Assert.Contains("Started auto - clicking", ConsoleText);
        }

        [Theory]
        [InlineData(null, "Ini file not found !", "not found.")]
        [InlineData("$! btnFontSize 10\r\n", "Error parsing ini file !", "IPSettings not found")]
        [InlineData("$! host 127.0.0.1\r\n", "Could not interpret host parameters!", "Missing parameter(s)")]
        [InlineData("$! host 127.0.0.1 prt 5025\r\n", "Could not interpret host parameters!", "host or port keyword missing")]
        [InlineData("$! host 127.0.0.1 port 22\r\n", "Could not interpret host parameters!", "must not be smaller then 23")]
        [InlineData("$! host 127.0.0.1 port abc\r\n", "Could not interpret host parameters!", "Error parsing host port")]
        [InlineData("$! host 127.0.0.1 port 5025\r\n$! btnCaption \"One\" btnColor \"256,0,0\"\r\n", "Error parsing ini file !", "Error parsing file in line: 1")]
        [InlineData("$! host 127.0.0.1 port 5025\r\n$! btnCaption \"One\"\r\nassign A\r\n", "Error parsing ini file !", "Content of the line: assign A")]
        [InlineData("$! host 127.0.0.1 port 5025\r\n", "No commands in the ini file found !", "Host: 127.0.0.1 port: 5025")]
        public void IniErrorsStopBeforeAnyButtonOrConnection(string ini, string status, string consoleText)
        {
            // The null case deletes the ini and builds the form without showing it, so the status
            // comes from construction alone.
            if (ini == null)
            {
                File.Delete(iniPath);
                panel = new FPanel();
            }
            else
                Open(ini);

            Assert.Equal(status, Status);
            Assert.Contains(consoleText, ConsoleText);
            Assert.Empty(Buttons);
            // The status must hold for 2.5 seconds, showing that no connection attempt replaces
            // the error.
            Assert.False(WaitFor(() => Status != status, 2500), Status);
        }

        [Theory]
        [InlineData("", "Please enter a intervall !")]
        [InlineData("abc", "could not convert: abc to a time intervall !")]
        public void AutoClickingRejectsABadInterval(string interval, string message)
        {
            Open(Ini(5025, "$! btnCaption \"One\"\r\nassign \"A\"\r\n"));
            var autoClicking = Find<CheckBox>("cB_autoClicking");

            Find<TextBox>("tB_timerButtonSwitch").Text = interval;
            // A missing or unparsable interval is logged, and the box is unchecked again instead
            // of starting.
            autoClicking.Checked = true;

            Assert.Contains(message, ConsoleText);
            Assert.False(autoClicking.Checked);
            Assert.DoesNotContain("Started auto - clicking", ConsoleText);
        }
    }
}
