/*
 * Renders each PDF page through the WinRT PDF API and redraws it at the 1728-pixel fax width. It
 * then thresholds the page to 1-bit black and white and adds it as a CCITT Group 3 frame of one
 * multi-page TIFF. The first page is saved from a clone that stays open as the multi-frame anchor.
 * Later pages go in with SaveAdd, and a final Flush ends the file; the encoder needs this order.
 * ConvertAsync returns the page count and reports landscape pages through the optional callback.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Data.Pdf;
using Windows.Storage;
using Windows.Storage.Streams;
using BmpPixelFormat = System.Drawing.Imaging.PixelFormat;

namespace HikariDenwaFaxTester;

/// <summary>
/// PDF から FAX 送信用の TIFF を生成する。
/// 幅 1728 px 固定、垂直解像度 196 DPI、1 ビット 2 値、CCITT グループ3 圧縮、
/// 全ページを 1 ファイルの多ページ TIFF に格納する。
/// PDF のラスタライズには Windows.Data.Pdf(WinRT)を、TIFF 書き出しには System.Drawing.Common の
/// Bitmap.SaveAdd()(Compression=CCITT3, SaveFlag=MultiFrame)を使用する。
/// </summary>
public static class PdfToFaxTiffConverter
{
    /// <summary>
    /// Every page ends up exactly this many pixels wide, whatever its physical width.
    /// </summary>
    public const int PixelWidth = 1728;
    public const double VerticalDpi = 196;

    public static async Task<int> ConvertAsync(string pdfPath, string outputTiffPath, Action<string>? onWarning = null)
    {
        // StorageFile requires an absolute path, so the input is expanded first.
        var pdfFile = await StorageFile.GetFileFromPathAsync(Path.GetFullPath(pdfPath));
        var document = await PdfDocument.LoadFromFileAsync(pdfFile);
        var count = document.PageCount;
        // An empty document is rejected before any folder or output file is created.
        if (count == 0)
            throw new InvalidOperationException("PDFにページがありません。");

        // A bare file name has no directory part, so nothing is created for it.
        var directory = Path.GetDirectoryName(outputTiffPath);
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);

        // 最初の1ページ目を書き出した後、SaveAdd() で続きのページを同じ TIFF に追記していく
        var codec = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders()
            .First(c => c.FormatID == System.Drawing.Imaging.ImageFormat.Tiff.Guid);
        System.Drawing.Bitmap? multiPage = null;

        try
        {
            for (uint index = 0; index < count; index++)
            {
                using var page = document.GetPage(index);

                // 横向き(幅>高さ)のページは警告する
                var pageWidth = page.Size.Width / 96.0;
                // Page.Size is in device-independent pixels at 96 per inch, so these divisions
                // give inches.
                var pageHeight = page.Size.Height / 96.0;
                if (pageWidth > pageHeight)
                    onWarning?.Invoke($"{index + 1}ページ目は横向きです。FAXでは正しく送信できない可能性があります。");

                // 横幅は 1728 px に固定し、縦はページ高さ(インチ)× VerticalDpi で算出する
                var dpi = PixelWidth / pageWidth;
                // Pixel height is inches times 196, never below 1; an A4 page of 11.69 in gives
                // 2291 px.
                var pixelHeight = Math.Max(1, (int)Math.Round(pageHeight * VerticalDpi));

                using var stream = new InMemoryRandomAccessStream();
                await page.RenderToStreamAsync(stream, new PdfPageRenderOptions
                {
                    DestinationWidth = PixelWidth,
                    DestinationHeight = (uint)pixelHeight,
                });

                using var netStream = stream.AsStream();
                using var gray = new System.Drawing.Bitmap(netStream);
                // Redrawing into a fresh bitmap of exactly PixelWidth × pixelHeight fixes the
                // size, whatever size the decoder produced.
                using var resized = new System.Drawing.Bitmap(PixelWidth, pixelHeight);
                using (var graphics = System.Drawing.Graphics.FromImage(resized))
                {
                    // 高品質バイキュービック補間で 1728 px 幅に描き直す
                    graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    graphics.DrawImage(gray, 0, 0, PixelWidth, pixelHeight);
                }

                // The thresholded bitmap is disposed at the end of each loop pass; the encoder has
                // already consumed it by then.
                using var bilevel = ToBilevel(resized);
                // Horizontal dpi follows the page width, so an 8.27-inch-wide page records about
                // 209 × 196 dpi and keeps its physical size.
                bilevel.SetResolution((float)dpi, (float)VerticalDpi);

                if (multiPage is null)
                {
                    var parameters = new System.Drawing.Imaging.EncoderParameters(2);
                    parameters.Param[0] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Compression, (long)System.Drawing.Imaging.EncoderValue.CompressionCCITT3);
                    parameters.Param[1] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.SaveFlag, (long)System.Drawing.Imaging.EncoderValue.MultiFrame);
                    // A clone is needed because bilevel is disposed after this pass, while
                    // multiPage must live on to receive later frames and the Flush.
                    multiPage = (System.Drawing.Bitmap)bilevel.Clone();
                    // MultiFrame keeps the file open for more frames instead of writing a
                    // single-page TIFF.
                    multiPage.Save(outputTiffPath, codec, parameters);
                }
                else
                {
                    var parameters = new System.Drawing.Imaging.EncoderParameters(2);
                    parameters.Param[0] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Compression, (long)System.Drawing.Imaging.EncoderValue.CompressionCCITT3);
                    parameters.Param[1] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.SaveFlag, (long)System.Drawing.Imaging.EncoderValue.FrameDimensionPage);
                    // Appends this page as the next frame of the file opened by the first Save.
                    multiPage.SaveAdd(bilevel, parameters);
                }
            }

            // 最終ページの後に Flush を指定して多ページ TIFF を閉じる
            if (multiPage is not null)
            {
                // This step is always reached after at least one page, because zero-page documents
                // were rejected earlier.
                var endOfDocument = new System.Drawing.Imaging.EncoderParameters(1);
                endOfDocument.Param[0] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.SaveFlag, (long)System.Drawing.Imaging.EncoderValue.Flush);
                multiPage.SaveAdd(endOfDocument);
            }
        }
        finally
        {
            // Runs even when rendering or encoding throws, releasing the anchor bitmap.
            multiPage?.Dispose();
        }

        // PageCount is unsigned; the cast hands it back as int.
        return (int)count;
    }

    /// <summary>
    /// Threshold is compared with an 8-bit luma, so pixels with luma below 128 become black.
    /// </summary>
    private static System.Drawing.Bitmap ToBilevel(System.Drawing.Bitmap source, byte threshold = 128)
    {
        // Cloning to 32bpp ARGB gives a fixed 4-byte B,G,R,A pixel layout for the byte loop below.
        using var tmp = source.Clone(new System.Drawing.Rectangle(0, 0, source.Width, source.Height), BmpPixelFormat.Format32bppArgb);
        var result = new System.Drawing.Bitmap(tmp.Width, tmp.Height, BmpPixelFormat.Format1bppIndexed);
        // Index 0 is black and 1 is white, so a set bit means white and the zeroed output starts
        // all black.
        var pal = result.Palette;
        pal.Entries[0] = System.Drawing.Color.Black;
        pal.Entries[1] = System.Drawing.Color.White;
        result.Palette = pal;

        var srcRect = new System.Drawing.Rectangle(0, 0, tmp.Width, tmp.Height);
        var srcData = tmp.LockBits(srcRect, System.Drawing.Imaging.ImageLockMode.ReadOnly, BmpPixelFormat.Format32bppArgb);
        var dstData = result.LockBits(srcRect, System.Drawing.Imaging.ImageLockMode.WriteOnly, BmpPixelFormat.Format1bppIndexed);

        try
        {
            // Whole rows are copied with their stride padding, so row y starts at y × Stride.
            var buffer = new byte[srcData.Stride * tmp.Height];
            Marshal.Copy(srcData.Scan0, buffer, 0, buffer.Length);

            var outStride = dstData.Stride;
            var outBuffer = new byte[outStride * result.Height];

            for (var y = 0; y < tmp.Height; y++)
            {
                var srcRow = y * srcData.Stride;
                var dstRow = y * outStride;
                for (var x = 0; x < tmp.Width; x++)
                {
                    var i = srcRow + x * 4;
                    var b = buffer[i];
                    var g = buffer[i + 1];
                    var r = buffer[i + 2];
                    // These are integer BT.601 weights: pure red (255,0,0) gives 76 and turns
                    // black, gray 127 turns black, and gray 128 stays white.
                    var luma = (r * 299 + g * 587 + b * 114) / 1000;
                    var black = luma < threshold;
                    // Pixels are packed most significant bit first, eight per byte; for example,
                    // x=10 sets 0x20 in byte 1 of the row.
                    if (!black)
                        outBuffer[dstRow + x / 8] |= (byte)(0x80 >> (x % 8));
                }
            }

            // Writes the whole packed buffer back in one copy, before the finally block unlocks
            // both bitmaps.
            Marshal.Copy(outBuffer, 0, dstData.Scan0, outBuffer.Length);
        }
        finally
        {
            tmp.UnlockBits(srcData);
            result.UnlockBits(dstData);
        }

        return result;
    }
}
