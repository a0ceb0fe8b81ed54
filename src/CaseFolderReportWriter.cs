/*
 * Optionally records a test result as a small JSON report in a case folder the user picks. Three
 * modal steps run in order: a yes/no question, a folder picker and a summary window; declining or
 * cancelling any of them ends the method silently. The folder name becomes the case id, the report
 * goes into its report subfolder, and errors while writing are shown in a message box rather than
 * thrown.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using Microsoft.Win32;

namespace HikariDenwaFaxTester;

public static class CaseFolderReportWriter
{
    private const string ToolName = "HikariDenwaFaxTester";

    public static void PromptAndWrite(Window owner, string defaultSummary)
    {
        if (MessageBox.Show(owner, "この試験結果を案件フォルダにも記録しますか？", "案件フォルダへの記録",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        var dialog = new OpenFolderDialog { Title = "案件フォルダを選択してください" };
        // ShowDialog returns bool?, so only an explicit true continues.
        if (dialog.ShowDialog(owner) != true) return;

        var summaryWindow = new SummaryInputWindow(defaultSummary)
        {
            Owner = owner,
        };
        if (summaryWindow.ShowDialog() != true) return;

        try
        {
            var folderPath = dialog.FolderName;
            // The last path segment is the case id: a folder ending in \A-123 gives "A-123".
            var caseId = new DirectoryInfo(folderPath).Name;
            var reportDir = Path.Combine(folderPath, "report");
            // An existing report folder is not an error, so repeated reports share it.
            Directory.CreateDirectory(reportDir);

            var envelope = new ReportEnvelope
            {
                CaseId = caseId,
                Timestamp = DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:sszzz"),
                Summary = summaryWindow.SummaryText,
                DetailFile = null,
            };

            // Names have minute resolution, so a second report in the same minute overwrites the
            // first.
            var fileName = $"{ToolName}_{DateTime.Now:yyyyMMdd_HHmm}.json";
            var json = JsonSerializer.Serialize(envelope, new JsonSerializerOptions
            {
                WriteIndented = true,
            });
            File.WriteAllText(Path.Combine(reportDir, fileName), json);

            MessageBox.Show(owner, "記録しました: " + Path.Combine(folderPath, "report", fileName), "案件フォルダへの記録",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(owner, "案件フォルダへの記録に失敗しました: " + ex.Message, "案件フォルダへの記録",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private sealed class ReportEnvelope
    {
        [JsonPropertyName("tool")]
        public string Tool { get; set; } = "HikariDenwaFaxTester";

        [JsonPropertyName("case_id")]
        public string CaseId { get; set; } = "";

        [JsonPropertyName("timestamp")]
        public string Timestamp { get; set; } = "";

        [JsonPropertyName("summary")]
        public string Summary { get; set; } = "";

        /// <summary>
        /// PromptAndWrite leaves this null, and default serializer options still write it as
        /// "detail_file": null.
        /// </summary>
        [JsonPropertyName("detail_file")]
        public string? DetailFile { get; set; }
    }
}
