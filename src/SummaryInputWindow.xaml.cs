/*
 * A modal dialog that prefills a default summary and exposes the trimmed text after OK;
 * SummaryText stays empty unless OK is pressed.
 */
using System.Windows;

namespace HikariDenwaFaxTester;

/// <summary>
/// 送信ログに記録する「送ったもの」の短い説明を、送信直前に入力するダイアログ
/// </summary>
public partial class SummaryInputWindow : Window
{
    public string SummaryText { get; private set; } = "";

    public SummaryInputWindow(string defaultSummary)
    {
        InitializeComponent();
        SummaryTextBox.Text = defaultSummary;
        // Focus waits for Loaded, and selecting everything lets typing replace the default text.
        Loaded += (_, _) =>
        {
            SummaryTextBox.Focus();
            SummaryTextBox.SelectAll();
        };
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        SummaryText = SummaryTextBox.Text.Trim();
        // Setting DialogResult closes a dialog opened with ShowDialog and makes it return true.
        DialogResult = true;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
