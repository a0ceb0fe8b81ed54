/*
 * Loads every page of a TIFF into frozen bitmaps when the window is constructed and shows one page
 * at a time. The Previous and Next buttons move an index that stays in range through ShowPage's
 * button enabling and the click handlers' bounds checks. A file with no frames shows a warning and
 * closes the window.
 */
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace HikariDenwaFaxTester;

/// <summary>
/// 試験書類（TIFF）の確認用プレビューウィンドウ。ページ送りで各ページを表示する。
/// </summary>
public partial class TestDocumentPreviewWindow : System.Windows.Window
{
    private int _currentIndex;

    public TestDocumentPreviewWindow(string tiffPath)
    {
        InitializeComponent();
        FileNameTextBlock.Text = tiffPath;
        using (var stream = new FileStream(tiffPath, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            // OnLoad decodes the pixels immediately, so the frames stay usable after the stream is
            // disposed at the end of the using block.
            var decoder = new TiffBitmapDecoder(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            foreach (var frame in decoder.Frames)
            {
                frame.Freeze();  // stream解放後も表示できるようにする
                _pages.Add(frame);
            }
        }
        if (_pages.Count == 0)
        {
            MessageBox.Show(this, "この文書には表示できるページがありません。", "プレビュー",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            Close();
            return;
        }
        ShowPage(0);
    }

    /// <summary>
    /// Field initializers run before the constructor body, so the list already exists when the
    /// constructor fills it, even though it is declared below.
    /// </summary>
    private readonly System.Collections.Generic.List<BitmapSource> _pages = new();

    private void ShowPage(int index)
    {
        _currentIndex = index;
        PreviewImage.Source = _pages[index];
        PageIndicatorTextBlock.Text = $"{index + 1} / {_pages.Count}";
        PrevButton.IsEnabled = index > 0;
        NextButton.IsEnabled = index < _pages.Count - 1;
    }

    private void PrevButton_Click(object sender, RoutedEventArgs e)
    {
        if (_currentIndex > 0)
            ShowPage(_currentIndex - 1);
    }

    private void NextButton_Click(object sender, RoutedEventArgs e)
    {
        if (_currentIndex < _pages.Count - 1)
            ShowPage(_currentIndex + 1);
    }
}
