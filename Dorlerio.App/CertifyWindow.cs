/*
 * Builds a dialog that collects the customer's name, phone, e-mail and address and posts them as
 * JSON, together with the MCU serial, device kind, firmware, machine name and PC identity. The
 * main constructor derives the PC code and joined parts once from the PC parts array. The other
 * constructor only gathers these inputs from a connected McuClient. Send validates consent and the
 * four fields, disables the button, uploads the request and reads a JSON reply whose ok and
 * message entries decide what Show displays and in which colour.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using Dorlerio.Core;

namespace Dorlerio.App
{
    // Shown when an MCU has not been certified for this PC. The customer enters name, phone,
    // e-mail and address and, with consent, sends them together with the MCU serial, the PC
    // code and the firmware version as a certification request.
    internal sealed class CertifyWindow : Window
    {
        /// <summary>
        /// serial and firmware are stored trimmed. pcParts and pcCode are both derived from the
        /// same parts array.
        /// </summary>
        private readonly string serial, kind, firmware, pcParts, pcCode;
        private readonly TextBox name = Field(), phone = Field(), email = Field(), address = Field(true);
        private readonly CheckBox consent = new CheckBox
        {
            Content = "위 개인정보 수집·이용에 동의합니다",
            FontSize = 14, Margin = new Thickness(0, 4, 0, 0),
        };
        private readonly TextBlock result = Ui.Text("", 14, FontWeights.SemiBold, "Accent");
        private readonly Button send = new Button { Content = "인증 요청 보내기", Height = 48 };

        public CertifyWindow(McuClient client) : this(client.Serial, DeviceManager.ShortName(client.Device.Kind), client.Firmware, PcIdentity.Parts()) { }

        public CertifyWindow(string serial, string kind, string firmware, string[] pc)
        {
            this.serial = serial.Trim();
            this.kind = kind;
            this.firmware = firmware.Trim();
            this.pcParts = PcIdentity.Join(pc);
            this.pcCode = PcIdentity.Code(pc);
            Title = "MCU 인증";
            Width = 520;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = Ui.Brush("Surface");
            send.Style = Ui.Style("Primary");
            result.TextWrapping = TextWrapping.Wrap;

            var serialBox = new TextBox
            {
                Text = serial, IsReadOnly = true, FontSize = 18, FontWeight = FontWeights.Bold,
                BorderThickness = new Thickness(0), Background = Ui.Brush("Ground"),
                Padding = new Thickness(10, 6, 10, 6),
            };
            // The PC code is shown with the machine name in parentheses. The request sends the two
            // as separate entries rather than this combined text.
            var pcBox = new TextBox
            {
                Text = pcCode + "  (" + Environment.MachineName + ")", IsReadOnly = true, FontSize = 15,
                FontWeight = FontWeights.SemiBold, BorderThickness = new Thickness(0),
                Background = Ui.Brush("Ground"), Padding = new Thickness(10, 6, 10, 6),
            };
            var notice = Ui.Muted("수집 항목: 이름, 휴대폰, 이메일, 주소, MCU 시리얼, PC 코드 · 목적: MCU 인증과 연락 · 보관: 인증 처리 후 삭제. 서버에는 저장하지 않고 관리자 이메일로만 전달됩니다.", 12.5);
            notice.TextWrapping = TextWrapping.Wrap;
            var cancel = Ui.Secondary("닫기");
            cancel.Height = 48;
            cancel.Click += (s, e) => Close();
            send.Click += (s, e) => Send();
            var buttons = Ui.Columns(Ui.Star(1), Ui.Px(12), Ui.Star(1));
            buttons.Children.Add(Ui.At(cancel, 0));
            buttons.Children.Add(Ui.At(send, 2));
            var heading = Ui.Text("이 PC와 MCU가 짝지어져 있지 않습니다", 22, FontWeights.Bold, "Ink");
            var intro = Ui.Muted("인증된 PC와 MCU의 짝에서만 훈련할 수 있습니다. 처음 쓰는 MCU이거나 PC를 바꾼 경우 아래 정보를 보내 인증을 받으세요. 훈련 기록은 그대로 있습니다. 인증되면 앱을 다시 켜지 않아도 바로 훈련할 수 있습니다.", 14);
            intro.TextWrapping = TextWrapping.Wrap;

            Content = new Border
            {
                Padding = new Thickness(28, 24, 28, 24),
                Child = Ui.Stack(Orientation.Vertical, 10,
                    heading,
                    intro,
                    Labeled("MCU 시리얼 (" + kind + " " + firmware + ")", serialBox),
                    Labeled("이 PC", pcBox),
                    Labeled("이름", name),
                    Labeled("휴대폰", phone),
                    Labeled("이메일", email),
                    Labeled("주소", address),
                    notice, consent, result, buttons),
            };
            Loaded += (s, e) => name.Focus();
        }

        internal static TextBox Field(bool multiline = false)
        {
            // Multi-line boxes accept Enter and wrap within a fixed 64 px height. Single-line
            // boxes leave Height as NaN so they size to their content.
            return new TextBox
            {
                FontSize = 15, Padding = new Thickness(8, 6, 8, 6),
                AcceptsReturn = multiline, TextWrapping = multiline ? TextWrapping.Wrap : TextWrapping.NoWrap,
                Height = multiline ? 64 : double.NaN,
            };
        }

        internal static StackPanel Labeled(string label, UIElement input)
        {
            return Ui.Stack(Orientation.Vertical, 4, Ui.Muted(label, 13), input);
        }

        private async void Send()
        {
            // Consent is checked before the fields, so an empty form without consent shows only
            // the consent message.
            if (consent.IsChecked != true)
            {
                Show("개인정보 수집·이용에 동의해야 보낼 수 있습니다.", "Danger");
                return;
            }
            // Whitespace-only input counts as empty, and the values sent are trimmed the same way.
            if (name.Text.Trim().Length == 0 || phone.Text.Trim().Length == 0 || email.Text.Trim().Length == 0 || address.Text.Trim().Length == 0)
            {
                Show("이름, 휴대폰, 이메일, 주소를 모두 입력하세요.", "Danger");
                return;
            }
            var fields = new System.Collections.Generic.Dictionary<string, object>
            {
                { "name", name.Text.Trim() }, { "phone", phone.Text.Trim() }, { "email", email.Text.Trim() },
                { "address", address.Text.Trim() },
                { "serial", serial }, { "kind", kind }, { "firmware", firmware },
                { "version", "1.10.0" }, { "pc", Environment.MachineName }, { "pcCode", pcCode },
                { "pcParts", pcParts }, { "consent", true },
            };
            // The button is disabled while the request runs so a second click cannot send a
            // duplicate.
            send.IsEnabled = false;
            Show("보내는 중…", "Muted");
            try
            {
                // The OR adds TLS 1.2 to the protocols already enabled instead of replacing them.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                using (var client = new WebClient())
                {
                    client.Encoding = Encoding.UTF8;
                    client.Headers[HttpRequestHeader.ContentType] = "application/json; charset=utf-8";
                    string reply;
                    try
                    {
                        reply = await client.UploadStringTaskAsync(new Uri("https://update-service.example/api/request"),
                            new JavaScriptSerializer().Serialize(fields));
                    }
                    catch (WebException e)
                    {
                        // No response means there was no HTTP reply at all, so the exception goes
                        // to the outer handler. An error status that carries a body is read as a
                        // normal reply, so the server's message can still be shown.
                        if (e.Response == null) throw;
                        using (var r = new StreamReader(e.Response.GetResponseStream(), Encoding.UTF8)) reply = r.ReadToEnd();
                    }
                    var table = new JavaScriptSerializer().Deserialize<System.Collections.Generic.Dictionary<string, object>>(reply);
                    // Success needs an ok entry that is the boolean true. A missing key, a string
                    // or any other type counts as failure.
                    bool ok = table.ContainsKey("ok") && table["ok"] is bool && (bool)table["ok"];
                    // The server's message is shown when present, otherwise the raw reply text.
                    Show(table.ContainsKey("message") ? Convert.ToString(table["message"]) : reply, ok ? "Good" : "Danger");
                    // After a success the button stays disabled, so the same request cannot be
                    // sent again from this window.
                    if (!ok) send.IsEnabled = true;
                }
            }
            catch (Exception e)
            {
                // Anything thrown above ends here, including a reply that is not JSON. The base
                // cause is logged, the user sees a generic connection message and the button is
                // enabled for a retry.
                App.Log("certify request: " + e.GetBaseException().Message);
                Show("보내지 못했습니다. 인터넷 연결을 확인하고 다시 시도하세요.", "Danger");
                send.IsEnabled = true;
            }
        }

        private void Show(string text, string brush)
        {
            // The brush argument is a resource name resolved by Ui.Brush, such as "Good", "Danger"
            // or "Muted".
            result.Text = text;
            result.Foreground = Ui.Brush(brush);
        }
    }
}
