/*
 * Converts text to and from Base64 in two linked boxes. Encode fills the encoded box and decode
 * fills the plain box. A decode failure is shown in the encoded box's meta line in the danger
 * color. Any edit to the encoded box sets that line back to the muted color with statistics, which
 * clears the error. Paste, copy and clear buttons each act on one box.
 */
using System;
using System.Text;
using System.Windows.Controls;
using FensaTia.Infrastructure;
using FensaTia.Services;

namespace FensaTia.Views
{
    public partial class Base64View : UserControl
    {
        public Base64View()
        {
            InitializeComponent();
        }

        private void Encode_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // 입력한 글자를 UTF-8 기준으로 Base64 문자열로 바꿉니다.
            EncodedText.Text = Base64Tools.Encode(PlainText.Text);
        }

        /// <summary>
        /// The two catches tell malformed Base64 apart from bytes that are not valid UTF-8. In both
        /// cases the plain box keeps its previous text.
        /// </summary>
        private void Decode_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                // Base64 문자열을 원문으로 되돌리고 화면에 보이는 글자로 변환합니다.
                PlainText.Text = Base64Tools.Decode(EncodedText.Text);
            }
            catch (FormatException)
            {
                ShowDecodeError("Base64 형식이 아닙니다");
            }
            catch (DecoderFallbackException)
            {
                // 이 화면의 결과물은 항상 UTF-8 글자로 표시합니다.
                ShowDecodeError("UTF-8 글자가 아닙니다. 바이너리이거나 다른 문자 집합일 수 있습니다");
            }
        }

        private void ShowDecodeError(string message)
        {
            // A resource reference rather than a fixed brush lets the color follow a theme change.
            EncodedMeta.SetResourceReference(TextBlock.ForegroundProperty, "DangerBrush");
            EncodedMeta.Text = message;
        }

        private void PlainText_TextChanged(object sender, TextChangedEventArgs e)
        {
            PlainMeta.Text = Ui.Stats(PlainText.Text);
        }

        private void EncodedText_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Encode writes to the encoded box, so a successful encode also clears an earlier
            // decode error through this handler.
            EncodedMeta.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            EncodedMeta.Text = Ui.Stats(EncodedText.Text);
        }

        private void PastePlain_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // 클립보드의 글자를 원문 칸에 넣습니다.
            string? text = Ui.PasteText();
            // A null result leaves the box unchanged.
            if (text != null)
            {
                PlainText.Text = text;
            }
        }

        private void PasteEncoded_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // 클립보드의 Base64 문자열을 받는 칸에 넣습니다.
            string? text = Ui.PasteText();
            if (text != null)
            {
                EncodedText.Text = text;
            }
        }

        private void CopyPlain_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // 원문만 클립보드로 보냅니다.
            Ui.Copy(PlainText.Text);
        }

        private void CopyEncoded_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Base64 문자열만 클립보드로 보냅니다.
            Ui.Copy(EncodedText.Text);
        }

        private void ClearPlain_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            PlainText.Clear();
        }

        private void ClearEncoded_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            EncodedText.Clear();
        }
    }
}
