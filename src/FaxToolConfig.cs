/*
 * Holds the tester's settings for reaching the exchange over SIP and choosing the TIFF page to
 * send, plus a static helper that builds the page's display label from the path and source file
 * name.
 */
using System;
using System.IO;

namespace HikariDenwaFaxTester;

/// <summary>
/// アプリの設定。
/// </summary>
public sealed class FaxToolConfig
{
    /// <summary>
    /// This is the same literal as the initial TestDocumentPath, so an unchanged config is labelled
    /// with DefaultTestDocumentDisplayName.
    /// </summary>
    public const string DefaultTestDocumentPath = @"assets\TestPage.tif";
    public const string DefaultTestDocumentDisplayName = "TCCテスト用紙";

    /// <summary>
    /// 送信するテスト用紙の表示名を返す。差し替え済みなら元ファイル名、既定以外のパスならそのファイル名、既定なら既定の表示名。
    /// </summary>
    public static string DescribeTestDocument(string testDocumentPath, string sourceFileName)
    {
        // A non-empty source file name takes precedence over whatever the path is.
        if (!string.IsNullOrEmpty(sourceFileName))
            return sourceFileName + " (差し替え済み)";

        // Forward slashes become backslashes and case is ignored, so "Assets/testpage.TIF" counts
        // as the default path.
        if (!string.Equals(testDocumentPath.Replace('/', '\\'), DefaultTestDocumentPath, StringComparison.OrdinalIgnoreCase))
            return Path.GetFileName(testDocumentPath);

        return DefaultTestDocumentDisplayName;
    }

    /// <summary>SIP 送信用のローカル NIC 名。</summary>
    public string NetworkInterfaceName { get; set; } = "";
    public string BruHost { get; set; } = "192.168.1.1";
    public int BruSipPort { get; set; } = 5060;
    public int LocalSipPort { get; set; } = 5070;

    /// <summary>交換機に登録された内線番号（例: "21"）。</summary>
    public string ExtensionNumber { get; set; } = "";

    /// <summary>SIP Digest 認証のパスワード。</summary>
    public string DigestPassword { get; set; } = "";
    public string OutsideLineDialPrefix { get; set; } = "";
    public int RegistrationExpirySeconds { get; set; } = 90;

    /// <summary>送信する TIFF のパス。</summary>
    public string TestDocumentPath { get; set; } = @"assets\TestPage.tif";

    /// <summary>差し替え済みの元ファイル名（表示用）。既定 TIFF を使用中なら空。</summary>
    public string TestDocumentSourceFileName { get; set; } = "";
}
