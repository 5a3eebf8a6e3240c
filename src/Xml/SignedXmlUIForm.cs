/*
 * Read-only Windows Forms dialog for one signature. The constructor renders everything as text
 * once, through Describe, into a multi-line box that fills the form, with a button row at the
 * bottom. The signer certificate is taken from KeyInfo up front and kept for the viewer button.
 * When the certificate is null, that button is disabled and the text says no certificate is
 * present. The close button dismisses the dialog with DialogResult.OK.
 */
using System;
using System.Drawing;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;

namespace Customs.BravaRia.Xml
{
    /// <summary>
    /// Диалог с параметрами подписи: идентификатор, результат проверки, время подписания,
    /// алгоритм и значение подписи, сертификат подписанта, ссылки и XML подписи.
    /// </summary>
    public class SignedXmlUIForm : Form
    {
        private X509Certificate2 _certificate;
        private TextBox _details;
        private Button _certificateButton;
        private Button _closeButton;

        public SignedXmlUIForm(RALNEVANXmlSignature signature)
        {
            _certificate = signature.KeyInfo.Certificate;

            Text = "Параметры подписи";
            Size = new Size(640, 480);
            StartPosition = FormStartPosition.CenterParent;

            _details = new TextBox();
            _details.Multiline = true;
            _details.ReadOnly = true;
            _details.ScrollBars = ScrollBars.Both;
            _details.WordWrap = false;
            _details.Dock = DockStyle.Fill;
            // The text is built once here, so the dialog does not follow later changes to the
            // signature.
            _details.Text = Describe(signature, _certificate);

            _certificateButton = new Button();
            _certificateButton.Text = "Сертификат...";
            _certificateButton.AutoSize = true;
            // With no certificate the button stays disabled, so OnCertificateClick never runs
            // without one.
            _certificateButton.Enabled = _certificate != null;
            _certificateButton.Click += OnCertificateClick;

            _closeButton = new Button();
            _closeButton.Text = "Закрыть";
            _closeButton.AutoSize = true;
            _closeButton.DialogResult = DialogResult.OK;

            FlowLayoutPanel buttons = new FlowLayoutPanel();
            buttons.Dock = DockStyle.Bottom;
            buttons.AutoSize = true;
            // A right-to-left flow puts the first added control at the right edge, so Close ends
            // up rightmost with the certificate button to its left.
            buttons.FlowDirection = FlowDirection.RightToLeft;
            buttons.Controls.Add(_closeButton);
            buttons.Controls.Add(_certificateButton);

            // The fill box is added before the bottom panel on purpose: later-added controls dock
            // first, so the panel takes its height and the box fills the rest.
            Controls.Add(_details);
            Controls.Add(buttons);
            ActiveControl = _closeButton;
            // Close serves as both AcceptButton and CancelButton, so Enter and Escape also close
            // the dialog.
            AcceptButton = _closeButton;
            CancelButton = _closeButton;
        }

        private static string Describe(RALNEVANXmlSignature signature, X509Certificate2 certificate)
        {
            // Status is read once and shown as text plus number, for example "Сертификат отозван
            // (13)".
            int status = signature.Status;
            StringBuilder text = new StringBuilder();
            text.AppendLine("Идентификатор подписи: " + signature.Id);
            // A new COM.SignedXml is created only to look up the message text for the status.
            text.AppendLine(string.Format("Результат проверки: {0} ({1})", new COM.SignedXml().GetErrorInfo(status), status));
            // DateTime.MinValue is treated as no signing time, and the line is left out.
            if (signature.SigningTime != DateTime.MinValue)
                text.AppendLine("Время подписания: " + signature.SigningTime);
            text.AppendLine("Алгоритм подписи: " + signature.SignatureAlgorithm);
            text.AppendLine("Значение подписи: " + signature.SignatureValue);

            if (certificate != null)
            {
                text.AppendLine("Владелец сертификата: " + certificate.Subject);
                text.AppendLine("Издатель сертификата: " + certificate.Issuer);
                text.AppendLine(string.Format("Действителен: с {0} по {1}", certificate.NotBefore, certificate.NotAfter));
            }
            else
            {
                text.AppendLine("Сертификат подписанта отсутствует");
            }

            text.AppendLine("Ссылки:");
            foreach (RALNEVANXmlReference reference in signature.References)
            {
                // One line per reference, with URI, digest algorithm and digest value separated by
                // two spaces.
                text.AppendLine(string.Format("  {0}  {1}  {2}", reference.Uri, reference.DigestAlgorithm, reference.DigestValue));
            }

            text.AppendLine("XML подписи:");
            text.AppendLine(signature.GetXml());
            return text.ToString();
        }

        private void OnCertificateClick(object sender, EventArgs e)
        {
            try
            {
                // Passes the form's window handle along with the certificate kept from the
                // constructor.
                CryptoAPI.Utils.DisplayCertificate(_certificate, Handle);
            }
            catch (Exception ex)
            {
                // Exceptions are logged rather than rethrown, so a failing viewer leaves the
                // dialog open.
                Logger.Error("Необработанное исключение: {0}", ex);
            }
        }
    }
}
