/*
 * Turns failure information into short Japanese text for the user: stage labels, a log prefix and
 * summary line, descriptions and hints for FAX negotiation result codes, hints for REGISTER status
 * codes, and masking of password-like values. T30ErrorNames is indexed by the result code, so its
 * 50 entries cover codes 0 to 49: DescribeT30Result(3) gives "3(T1_EXPIRED)", while 50 or -1 give
 * just the number. MaskSecrets works per line on any key containing "pass" in any case, so
 * "Password=abc" becomes "Password=****".
 */
using System;
using System.Text.RegularExpressions;

namespace HikariDenwaFaxTester;

/// <summary>
/// どの段階で失敗したかを利用者へ伝えるための分類。
/// </summary>
public static class FaxTestStages
{
    /// <summary>
    /// An enum value without a label falls back to its name, so an added stage still prints
    /// something.
    /// </summary>
    public static string Label(FaxTestStage stage) => stage switch
    {
        FaxTestStage.Provisioning => "認証情報の取得",
        FaxTestStage.Registration => "登録",
        FaxTestStage.Call => "発信",
        FaxTestStage.FaxNegotiation => "FAX交渉",
        _ => stage.ToString(),
    };

    /// <summary>
    /// ログへ出す短い前置き。
    /// </summary>
    public static string FailurePrefix(FaxTestStage stage) => $"[失敗箇所: {Label(stage)}]";

    /// <summary>成功/失敗の要約ラベルの構文を統一する</summary>
    public static string FailureSummary(FaxTestStage stage, string detail) => $"{Label(stage)}で失敗: {detail}";

    // T.30の結果コードと番号順に対応させている。
    private static readonly string[] T30ErrorNames =
    {
        "OK", "CEDTONE", "T0_EXPIRED", "T1_EXPIRED", "T3_EXPIRED", "HDLC_CARRIER",
        "CANNOT_TRAIN", "OPER_INT_FAIL", "INCOMPATIBLE", "RX_INCAPABLE", "TX_INCAPABLE",
        "NORESSUPPORT", "NOSIZESUPPORT", "UNEXPECTED", "TX_BADDCS", "TX_BADPG", "TX_ECMPHD",
        "TX_GOTDCN", "TX_INVALRSP", "TX_NODIS", "TX_PHBDEAD", "TX_PHDDEAD", "TX_T5EXP",
        "RX_ECMPHD", "RX_GOTDCS", "RX_INVALCMD", "RX_NOCARRIER", "RX_NOEOL", "RX_NOFAX",
        "RX_T2EXPDCN", "RX_T2EXPD", "RX_T2EXPFAX", "RX_T2EXPMPS", "RX_T2EXPRR", "RX_T2EXP",
        "RX_DCNWHY", "RX_DCNDATA", "RX_DCNFAX", "RX_DCNPHD", "RX_DCNRRD", "RX_DCNNORTN",
        "FILEERROR", "NOPAGE", "BADTIFF", "BADPAGE", "BADTAG", "BADTIFFHDR", "NOMEM",
        "RETRYDCN", "CALLDROPPED",
    };

    /// <summary>
    /// FAX交渉の戻り値を、ユーザー向けの表記(名前＋数値)にする。
    /// 名前が分からない戻り値では番号だけを返す。
    /// </summary>
    public static string DescribeT30Result(int code) =>
        code >= 0 && code < T30ErrorNames.Length
            ? $"{code}({T30ErrorNames[code]})"
            : code.ToString();

    /// <summary>
    /// 原因の分類に応じた、ユーザー向けの説明。分類が対応づけられない戻り値では空文字を返す。
    /// </summary>
    public static string HintForT30Result(int code)
    {
        // Same bounds as DescribeT30Result, so an out-of-range code never indexes the table.
        if (code < 0 || code >= T30ErrorNames.Length)
        {
            return "";
        }

        // Hints match on the name looked up here, so a code's hint follows its position in the
        // table.
        var name = T30ErrorNames[code];
        // Names not listed, such as OK, UNEXPECTED or RX_NOCARRIER, give an empty hint.
        return name switch
        {
            "T0_EXPIRED" or "T1_EXPIRED" or "TX_NODIS" =>
                "相手からFAXの応答信号が来ませんでした。宛先がFAXか、FAXの受信設定になっているかを確認してください。",

            "CANNOT_TRAIN" or "TX_BADDCS" =>
                "通信速度の合わせ込みに失敗しました。回線の音質(G.711のまま通っているか)を確認してください。",

            "TX_PHBDEAD" or "TX_PHDDEAD" or "TX_T5EXP" or "RETRYDCN" or "TX_INVALRSP" =>
                "送信の途中で相手との手順が続かなくなりました。回線の音質や相手FAXの状態を確認してください。",

            "TX_GOTDCN" =>
                "相手FAXが途中で切断しました。相手FAXの用紙切れ・受信拒否の設定などを確認してください。",

            "CALLDROPPED" =>
                "FAXの途中で通話が切れました。",

            "BADTIFFHDR" or "FILEERROR" or "NOPAGE" or "BADTAG" or "BADTIFF" or "BADPAGE" =>
                "送る原稿(TIFF)を読めませんでした。［差替］で原稿を作り直してください。",

            "INCOMPATIBLE" or "RX_INCAPABLE" or "NORESSUPPORT" or "NOSIZESUPPORT" =>
                "相手FAXが原稿の解像度・用紙サイズを受けられませんでした。",

            _ => "",
        };
    }

    /// <summary>
    /// REGISTERの失敗応答に対する、原因が分かりそうな補足。分類に当てはまらない場合は空文字。
    /// </summary>
    public static string HintForRegisterStatus(int statusCode) => statusCode switch
    {
        401 or 407 => "認証に失敗しました（BRUが内線番号かパスワードを受け付けません）。",
        403 => "BRUに拒否されました（このPCのMACアドレスとIP端末設定の紐付けが無い・違う可能性があります）。",
        404 => "BRUがこの内線番号を知りません。",
        488 or 606 => "BRUが登録の形式を受け付けませんでした。",
        _ => "",
    };

    /// <summary>ログへ出す前に、パスワードらしい値を隠す(大文字小文字を問わず、行ごとに)。</summary>
    public static string MaskSecrets(string body) => Regex.Replace(body, @"(?im)^(\s*[^=\r\n]*pass[^=\r\n]*=)[^\r\n]*", "$1****");
}
