/*
 * Checks rules that need no network beyond the loopback interface: the store that rewrites
 * appsettings.json, test document naming, T.30 and registration status descriptions and hints,
 * secret masking, parsing of the extension list response, HTTP failure wording, tone sample
 * buffers and NIC lookup. Each test calls static helpers directly and asserts on their return
 * values or on the file they write, so no state is shared between tests.
 */
using System.Net;
using System.Text.Json.Nodes;
using HikariDenwaFaxTester;
using Xunit;

namespace HikariDenwaFaxTester.Tests;

/// <summary>
/// ネットワークを使わない規則のテスト。
/// </summary>
public class RuleTests
{
    [Fact]
    public void TestDocumentSettingsStore_SavesReplacesAndRefuses()
    {
        // A fresh temporary directory per run, so every write starts from text the test controls.
        var dir = Directory.CreateTempSubdirectory().FullName;
        var path = Path.Combine(dir, "appsettings.json");

        // Save: both keys written, other keys kept.
        File.WriteAllText(path, """{ "BruHost": "10.0.0.1", "TestDocumentPath": "assets\\TestPage.tif" }""");
        // The third argument is stored as TestDocumentSourceFileName next to the path.
        TestDocumentSettingsStore.SaveTestDocument(path, "assets/CustomTestDocument.tif", "a.pdf");
        var saved = JsonNode.Parse(File.ReadAllText(path))!.AsObject();
        Assert.Equal("10.0.0.1", (string?)saved["BruHost"]);
        Assert.Equal("assets/CustomTestDocument.tif", (string?)saved["TestDocumentPath"]);
        Assert.Equal("a.pdf", (string?)saved["TestDocumentSourceFileName"]);

        // A key in other case is replaced in place, not added again.
        File.WriteAllText(path, """{ "testdocumentpath": "old.tif" }""");
        // Key matching ignores case, so "testdocumentpath" keeps its spelling and gets the new
        // value; the count of 2 is that key plus the source name key.
        TestDocumentSettingsStore.SaveTestDocument(path, "new.tif", "");
        var replaced = JsonNode.Parse(File.ReadAllText(path))!.AsObject();
        Assert.Equal("new.tif", (string?)replaced["testdocumentpath"]);
        Assert.Equal(2, replaced.Count);

        // A duplicate key, or a file that is no JSON, is refused and the file stays as it was.
        foreach (var text in new[] { """{ "BruHost": "a", "BruHost": "b" }""", "{ not json" })
        {
            File.WriteAllText(path, text);
            // Reading the file back proves nothing was written when the input was refused.
            Assert.Throws<InvalidDataException>(() => TestDocumentSettingsStore.SaveTestDocument(path, "x.tif", ""));
            Assert.Equal(text, File.ReadAllText(path));
        }

        // A missing settings file is reported as FileNotFoundException instead of being created.
        Assert.Throws<FileNotFoundException>(() =>
            TestDocumentSettingsStore.SaveTestDocument(Path.Combine(dir, "missing.json"), "x.tif", ""));
    }

    /// <summary>
    /// The cases trace each rule: a replaced document with a source name shows that name and the
    /// replaced marker, any other path shows just its file name, and the default asset path gives
    /// the default display name whatever its case or separator.
    /// </summary>
    [Theory]
    [InlineData(@"assets\CustomTestDocument.tif", "plan.pdf", "plan.pdf (差し替え済み)")]
    [InlineData("docs/other.tif", "", "other.tif")]
    [InlineData("ASSETS/TestPage.tif", "", FaxToolConfig.DefaultTestDocumentDisplayName)]
    [InlineData(@"assets\TestPage.tif", "", FaxToolConfig.DefaultTestDocumentDisplayName)]
    public void DescribeTestDocument_NamesTheDocument(string path, string source, string expected)
    {
        Assert.Equal(expected, FaxToolConfig.DescribeTestDocument(path, source));
    }

    [Fact]
    public void FaxTestStages_NamesCodesAndGivesHints()
    {
        // Only code 0 gets the "(OK)" label; 50 and -1 come back as bare numbers.
        Assert.Equal("0(OK)", FaxTestStages.DescribeT30Result(0));
        Assert.Equal("50", FaxTestStages.DescribeT30Result(50));
        Assert.Equal("-1", FaxTestStages.DescribeT30Result(-1));

        // One code from each hint group, then a listed name with no hint and codes out of range.
        Assert.Contains("FAXの応答信号", FaxTestStages.HintForT30Result(2));
        Assert.Contains("通信速度", FaxTestStages.HintForT30Result(6));
        Assert.Contains("手順が続かなく", FaxTestStages.HintForT30Result(20));
        Assert.Contains("途中で切断", FaxTestStages.HintForT30Result(17));
        Assert.Contains("通話が切れました", FaxTestStages.HintForT30Result(49));
        Assert.Contains("TIFF", FaxTestStages.HintForT30Result(41));
        Assert.Contains("解像度", FaxTestStages.HintForT30Result(11));
        // Codes without a hint, including 0 and values out of range, give an empty string, not
        // null.
        Assert.Equal("", FaxTestStages.HintForT30Result(0));
        Assert.Equal("", FaxTestStages.HintForT30Result(50));
        Assert.Equal("", FaxTestStages.HintForT30Result(-1));

        Assert.Contains("認証に失敗", FaxTestStages.HintForRegisterStatus(407));
        Assert.Contains("拒否", FaxTestStages.HintForRegisterStatus(403));
        Assert.Contains("知りません", FaxTestStages.HintForRegisterStatus(404));
        Assert.Contains("形式", FaxTestStages.HintForRegisterStatus(606));
        // A status with no hint, such as 500, gives an empty string.
        Assert.Equal("", FaxTestStages.HintForRegisterStatus(500));

        Assert.Equal("[失敗箇所: FAX交渉]", FaxTestStages.FailurePrefix(FaxTestStage.FaxNegotiation));
        // A stage value with no enum name is labelled by its number.
        Assert.Equal("9", FaxTestStages.Label((FaxTestStage)9));
    }

    [Fact]
    public void MaskSecrets_HidesPasswordValuesLineByLine()
    {
        // Only the values of password keys are masked, whatever their case or leading space; for
        // "a=b" everything after the first '=' becomes ****, while the username and port lines
        // pass through unchanged.
        Assert.Equal("username=101\r\npassword=****\r\n SIP_PassWd=****\r\nsipsv_port=5060",
            FaxTestStages.MaskSecrets("username=101\r\npassword=s3cret\r\n SIP_PassWd=a=b\r\nsipsv_port=5060"));
    }

    [Fact]
    public void ClassifyListResponse_SeparatesFreeNoneAndAbnormal()
    {
        // Entries are trimmed and blanks between commas dropped, so " 101, ,102" gives 101 and
        // 102.
        Assert.Equal(CasProvisioningClient.CasListResult.Ok,
            CasProvisioningClient.ClassifyListResponse("ResultCode=0000\r\nConfList= 101, ,102", out var numbers));
        Assert.Equal(new[] { "101", "102" }, numbers);

        Assert.Equal(CasProvisioningClient.CasListResult.NoFreeNumber,
            CasProvisioningClient.ClassifyListResponse("ResultCode=0000\r\nConfList=", out numbers));
        Assert.Empty(numbers);

        // A ResultCode other than 0000, or a missing ConfList line, counts as abnormal, not as no
        // free number.
        Assert.Equal(CasProvisioningClient.CasListResult.AbnormalResponse,
            CasProvisioningClient.ClassifyListResponse("ResultCode=0001\r\nConfList=101", out _));
        Assert.Equal(CasProvisioningClient.CasListResult.AbnormalResponse,
            CasProvisioningClient.ClassifyListResponse("ResultCode=0000", out _));
        // Only CRLF separates lines, so a body joined by LF alone has no ResultCode of 0000.
        Assert.Equal(CasProvisioningClient.CasListResult.AbnormalResponse,
            CasProvisioningClient.ClassifyListResponse("ResultCode=0000\nConfList=101", out _));
    }

    [Fact]
    public void DescribeHttpFailure_WordsTimeoutRefusalAndOther()
    {
        // Cancellation is worded as a timeout, HttpRequestException as a refused connection, and
        // anything else as a generic error naming the host.
        Assert.Contains("時間内に応答がありません", CasProvisioningClient.DescribeHttpFailure(new TaskCanceledException(), "bru"));
        Assert.Contains("接続できませんでした", CasProvisioningClient.DescribeHttpFailure(new HttpRequestException(), "bru"));
        Assert.Equal("BRU(bru)とのやり取りでエラーが発生しました。",
            CasProvisioningClient.DescribeHttpFailure(new InvalidOperationException(), "bru"));
    }

    [Fact]
    public void Tones_PlayTheToneThenSilenceInEachCycle()
    {
        // With both arguments 8000, a busy cycle is 8000 samples: some sample in the first 4000
        // exceeds 7000 in magnitude, and the last 4000 are all zero.
        var busy = NttBusyTone.BuildCycleSamples(8000, 8000);
        Assert.Equal(8000, busy.Length);
        Assert.Contains(busy[..4000], s => Math.Abs((int)s) > 7000);
        Assert.All(busy[4000..], s => Assert.Equal(0, s));

        // A ringback cycle is 24000 samples, all within plus or minus 8000, with tone only in the
        // first 8000 and silence after.
        var ringback = NttRingbackTone.BuildCycleSamples(8000, 8000);
        Assert.Equal(24000, ringback.Length);
        Assert.All(ringback, s => Assert.InRange((int)s, -8000, 8000));
        Assert.Contains(ringback[..8000], s => Math.Abs((int)s) > 7000);
        Assert.All(ringback[8000..], s => Assert.Equal(0, s));
    }

    [Fact]
    public void NicAddressResolver_FindsIPv4ByExactNameAndListsNoLoopback()
    {
        // Lookup matches the name exactly and is case-sensitive; loopback resolves by name yet is
        // left out of the selectable list.
        Assert.Equal(IPAddress.Loopback, NicAddressResolver.ResolveIPv4Address("lo"));
        Assert.Null(NicAddressResolver.ResolveIPv4Address("LO"));
        Assert.Null(NicAddressResolver.ResolveIPv4Address("no-such-nic"));
        Assert.DoesNotContain("lo", NicAddressResolver.GetSelectableNicNames());
    }
}
