/*
 * Pretty-prints JSON or XML, chosen by the kind passed to the constructor. Every input edit
 * refreshes the statistics and calls Kick on a debouncer that wraps Reformat, and a JSON mode
 * change calls Flush. Reformat clears the output for blank input. Otherwise it shows the formatted
 * text with a success message. On a parse error it clears the output and shows a described error.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using FensaTia.Infrastructure;
using FensaTia.Services;

namespace FensaTia.Views
{
    public partial class FormatView : UserControl
    {
        /// <summary>
        /// Fixed at construction and used to choose the formatter, the messages and the
        /// placeholder.
        /// </summary>
        private readonly FormatKind _kind;
        private readonly Debouncer _reformat;

        public FormatView(FormatKind kind)
        {
            InitializeComponent();
            _kind = kind;
            _reformat = new Debouncer(150, Reformat);
            InputText.Tag = kind == FormatKind.Json
                ? "JSON을 입력하거나 붙여 넣어 주십시오."
                : "XML을 입력하거나 붙여 넣어 주십시오.";
            // Only JSON gets the indent mode selector, which feeds IndentMode into Reformat.
            if (kind == FormatKind.Json)
            {
                ModeSelector.Visibility = Visibility.Visible;
                SegmentedTabs.Attach(ModeHost, ModeTabs, ModeIndicator);
            }
        }

        private void InputText_TextChanged(object sender, TextChangedEventArgs e)
        {
            InputMeta.Text = Ui.Stats(InputText.Text);
            _reformat.Kick();
        }

        private void Mode_Checked(object sender, RoutedEventArgs e)
        {
            // Checked can fire while InitializeComponent applies a default checked state, before
            // _reformat is assigned. The IsInitialized guard skips that call.
            if (IsInitialized)
            {
                _reformat.Flush();
            }
        }

        private void Reformat()
        {
            // Hiding the panel first removes an earlier error on success or on blank input.
            ErrorPanel.Visibility = Visibility.Collapsed;
            string input = InputText.Text;
            if (string.IsNullOrWhiteSpace(input))
            {
                OutputText.Text = "";
                OutputMeta.Text = "";
                return;
            }

            try
            {
                // IsChecked == true treats an unset state as false. Only JSON output gets its line
                // endings set to the platform newline.
                OutputText.Text = _kind == FormatKind.Json
                    ? JsonTools.Format(input, IndentMode.IsChecked == true).ReplaceLineEndings()
                    : XmlTools.Format(input);
                OutputMeta.SetResourceReference(TextBlock.ForegroundProperty, "SuccessBrush");
                OutputMeta.Text = _kind == FormatKind.Json ? "올바른 JSON입니다" : "올바른 XML입니다";
            }
            catch (JsonException error)
            {
                // Only JSON and XML parse errors are caught here. Any other exception reaches the
                // application's dispatcher handler, which shows it as a toast.
                ShowError(JsonTools.DescribeError(error));
            }
            catch (System.Xml.XmlException error)
            {
                ShowError(XmlTools.DescribeError(error));
            }
        }

        private void ShowError(string message)
        {
            // The output is cleared so that an older result is never shown next to an error.
            OutputText.Text = "";
            OutputMeta.SetResourceReference(TextBlock.ForegroundProperty, "DangerBrush");
            OutputMeta.Text = "문법 오류";
            ErrorText.Text = message;
            ErrorPanel.Visibility = Visibility.Visible;
        }

        private void Paste_Click(object sender, RoutedEventArgs e)
        {
            string? text = Ui.PasteText();
            if (text != null)
            {
                InputText.Text = text;
            }
        }

        private void Clear_Click(object sender, RoutedEventArgs e)
        {
            InputText.Clear();
        }

        private void Copy_Click(object sender, RoutedEventArgs e)
        {
            Ui.Copy(OutputText.Text);
        }
    }

    /// <summary>FormatView 한 벌이 다루는 문서 형식.</summary>
    public enum FormatKind
    {
        Json,
        Xml
    }
}
