namespace HikariDenwaFaxTester;

/// <summary>
/// FAX試験の進行段階。
/// </summary>
public enum FaxTestStage
{
    /// <summary>
    /// 1. プロビジョニング（アカウント情報の取得）。
    /// </summary>
    Provisioning,

    /// <summary>
    /// 2. SIP登録。
    /// </summary>
    Registration,

    /// <summary>
    /// 3. 呼設定。
    /// </summary>
    Call,

    /// <summary>
    /// 4. T.30ネゴシエーション。
    /// </summary>
    FaxNegotiation,
}
