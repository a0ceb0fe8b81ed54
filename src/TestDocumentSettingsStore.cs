/*
 * Updates two keys in appsettings.json in place. The file is read, checked for duplicate top-level
 * names, parsed as a JsonObject, changed through case-insensitive key matching and written back
 * indented. All parsing and validation finish before the write, so an invalid file is left
 * unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace HikariDenwaFaxTester;

/// <summary>
/// 試験書類のパス（TestDocumentPath）と元ファイル名（TestDocumentSourceFileName）を
/// appsettings.jsonへ直接書き込んで保存する。
///
/// 同名キーが重複しているファイルは拒否する。書き込み対象キーは既存キーと大小無視で
/// 比較し、一致するものがあればそのキーを置き換える。
/// </summary>
public static class TestDocumentSettingsStore
{
    private const string PathKey = "TestDocumentPath";
    private const string SourceFileNameKey = "TestDocumentSourceFileName";

    public static void SaveTestDocument(string configPath, string testDocumentPath, string testDocumentSourceFileName)
    {
        if (!File.Exists(configPath))
            throw new FileNotFoundException("appsettings.json が見つかりません。", configPath);

        string json;
        try
        {
            var raw = File.ReadAllText(configPath);
            // Runs on the raw text before JsonNode parsing and compares top-level names ordinally,
            // so TestDocumentPath and testDocumentPath are not counted as duplicates here; nested
            // objects are not checked.
            ThrowIfDuplicateProperty(raw);

            var node = JsonNode.Parse(raw) as JsonObject
                ?? throw new InvalidDataException("appsettings.json の最上位がオブジェクトではありません。");
            SetIgnoringCase(node, PathKey, testDocumentPath);
            SetIgnoringCase(node, SourceFileNameKey, testDocumentSourceFileName);

            json = node.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
        }
        catch (Exception ex) when (ex is JsonException or ArgumentException)
        {
            throw new InvalidDataException("appsettings.json をJSONとして読めません。", ex);
        }

        File.WriteAllText(configPath, json);
    }
    private static void ThrowIfDuplicateProperty(string text)
    {
        using var document = JsonDocument.Parse(text);
        // A non-object root is left to the caller, where the as cast yields null and throws.
        if (document.RootElement.ValueKind != JsonValueKind.Object)
            return;

        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in document.RootElement.EnumerateObject())
        {
            if (!seen.Add(property.Name))
                throw new InvalidDataException($"appsettings.json に項目 {property.Name} が2つあります。");
        }
    }

    private static void SetIgnoringCase(JsonObject root, string key, string value)
    {
        // Example: an existing key testdocumentpath is overwritten under that spelling; with no
        // match, the key is added as TestDocumentPath.
        var existingKey = root.Select(pair => pair.Key).FirstOrDefault(name => string.Equals(name, key, StringComparison.OrdinalIgnoreCase));
        root[existingKey ?? key] = value;  // 既に同じキー（大文字小文字違いを含む）があるならそこを置き換え、無ければ正規のキー名で足す
    }
}
