/*
 * Exercises the signature dialog of the COM signing class on a live Windows Forms message loop.
 * The constructor signs the shared Document once for each test instance and keeps the result in
 * _signed, which each test then shows or parses. One test hooks Application.Idle so that, while
 * DisplayXml pumps messages, the handler reads the dialog's text and closes it. Another captures
 * what the certificate button prints natively by pointing file descriptor 1 at a temporary file. A
 * third runs DisplayXml on a worker thread and checks that no dialog remains open.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Customs.BravaRia.Xml;
using Xunit;

namespace Customs.BravaRia.Tests
{
    /// <summary>Runs under xvfb-run (test.sh).</summary>
    public class DisplayTests : TestEnvironment
    {
        /// <summary>
        /// Calls into libc to swap the process's standard output descriptor, because Console.SetOut
        /// would not catch output written by native code.
        /// </summary>
        [DllImport("libc")] static extern int dup(int fd);
        [DllImport("libc")] static extern int dup2(int fd, int fd2);
        [DllImport("libc")] static extern int open(string path, int flags, int mode);
        [DllImport("libc")] static extern int close(int fd);

        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets a freshly signed copy with
        /// the goods reference, certificate and time stamp.
        /// </summary>
        readonly string _signed;

        public DisplayTests()
        {
            // If signing fails here, the constructor throws, so every test of the class fails
            // before its own checks.
            Assert.Equal((int)ResultCode.S_OK, new COM.SignedXml().SignXml(Document, "AV0001", new[] { "goods" },
                (uint)(SignatureOptions.IncludeCertificate | SignatureOptions.IncludeTimeStamp), out _signed));
        }

        /// <summary>
        /// Searches the control tree depth first and returns the first match in Controls order, or
        /// null when nothing matches; a null text matches any control of type T.
        /// </summary>
        static T Find<T>(Control parent, string text = null) where T : Control
        {
            foreach (Control control in parent.Controls)
            {
                // A control of type T whose Text differs is still searched, so matches nested
                // inside it are found.
                T found = control is T && (text == null || control.Text == text) ? (T)control : Find<T>(control, text);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>What the stand-in's certificate dialog writes to the process's standard output.</summary>
        static string NativeOutput(Action action)
        {
            string path = Path.GetTempFileName();
            // Keeps a duplicate of descriptor 1 so that the real standard output can be restored
            // afterwards.
            int saved = dup(1), file = open(path, 0x241 /* O_WRONLY | O_CREAT | O_TRUNC */, 420);
            dup2(file, 1);
            // The temporary file's own descriptor can be closed, because descriptor 1 now holds
            // the file open.
            close(file);
            // The finally block restores standard output even if the action throws, so later tests
            // still write to the real stream.
            try { action(); }
            finally { dup2(saved, 1); close(saved); }
            return File.ReadAllText(path);
        }

        /// <summary>
        /// With null, the dialog must still show SID-goods, the only signature in _signed.
        /// </summary>
        [Theory]
        [InlineData("SID-goods")]
        [InlineData(null)]
        public void DisplayXmlShowsTheSignatureDialog(string signatureId)
        {
            string shown = null;
            // Runs on this thread whenever the message loop inside DisplayXml goes idle; closing
            // the form is what lets DisplayXml return.
            EventHandler idle = (sender, e) =>
            {
                // The open forms are copied first, because Close removes entries from
                // Application.OpenForms during the loop.
                foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
                {
                    if (!(form is SignedXmlUIForm)) continue;
                    shown = Find<TextBox>(form).Text;
                    form.Close();
                }
            };
            Application.Idle += idle;
            try
            {
                new COM.SignedXml().DisplayXml(_signed, signatureId, IntPtr.Zero);
            }
            finally
            {
                // Unhooking in finally keeps the handler from firing in later tests on this
                // thread.
                Application.Idle -= idle;
            }

            // If no dialog appeared, shown stays null and this assertion fails.
            Assert.Contains("SID-goods", shown);
            Assert.Contains("Операция завершена успешно", shown);
            Assert.Contains("CN=Avest Test User", shown);
            Assert.Contains("#goods", shown);
        }

        [Fact]
        public void CertificateButtonShowsTheSignerCertificate()
        {
            // Builds the dialog straight from the parsed SID-goods signature; Show followed by
            // DoEvents processes pending messages before the button is clicked.
            using (var form = new SignedXmlUIForm(new RALNEVANSignedXml(_signed).Signatures["SID-goods"]))
            {
                form.Show();
                Application.DoEvents();
                string printed = NativeOutput(() => Find<Button>(form, "Сертификат...").PerformClick());
                Assert.Contains("Subject: /C=BY/CN=Avest Test User/serialNumber=AV0001", printed);
                Assert.Contains("Issuer: /C=BY/CN=BravaRia Test CA", printed);
            }
        }

        [Fact]
        public void DisplayXmlWithAnUnknownIdOpensNoDialog()
        {
            // A separate thread keeps a dialog that stays open from hanging the run: Join gives up
            // after 20 seconds and the test fails.
            var display = new Thread(() => new COM.SignedXml().DisplayXml(_signed, "SID-other", IntPtr.Zero));
            display.Start();
            Assert.True(display.Join(20000));
            Assert.DoesNotContain(Application.OpenForms.Cast<Form>(), f => f is SignedXmlUIForm);
        }
    }
}
