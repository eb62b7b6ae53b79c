namespace mapUpdate
{
    /// <summary>
    /// 更新再開確認ダイアログ（画面008）
    /// </summary>
    /// <remarks>
    /// はい（Yes）= ダウンロード済みデータと進捗を残して続きから再開、
    /// いいえ（No）= 呼び出し元が一時フォルダと進捗を削除する。
    /// 表示・配置は dlg2Buttons と同じ。
    /// </remarks>
    public class dlgResumptionConf : dlg2Buttons
    {
        // 更新再開確認メッセージ
        private const string MSG_RESUMPTION =
            "前回の地図更新が中断されています。続きから再開しますか？\r\n" +
            "（いいえを選ぶとダウンロード済みのデータを削除します）";

        //--(2)-- 初期処理 ---------------------------------------------------------------
        public dlgResumptionConf()
            : base(MSG_RESUMPTION, "008")
        {
            common.writeLog(common.ErrorLevel.Level3, "画面008(更新再開確認画面)作成");
        }
    }
}
