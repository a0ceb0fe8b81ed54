/*
 * Startup maps the settings file's JSON onto FaxToolConfig, ignoring property-name case, and gives
 * that one object to the main window.
 */
using System.IO;
using System.Text.Json;
using System.Windows;

namespace HikariDenwaFaxTester;

/// <summary>
/// アプリの起動。実行ファイルと同じ場所のappsettings.jsonを設定として読み込み、メイン画面を表示する。
/// </summary>
public partial class App : Application
{
    private void App_Startup(object sender, StartupEventArgs e)
    {
        // MainWindow.SaveTestDocumentSetting writes back to this same file.
        string json = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "appsettings.json"));
        // A file holding only the JSON literal null yields a default config, while malformed JSON
        // throws.
        FaxToolConfig config = JsonSerializer.Deserialize<FaxToolConfig>(json,
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new FaxToolConfig();
        new MainWindow(config).Show();
    }
}
