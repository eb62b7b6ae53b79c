namespace mapUpdate.Util
{
    /// <summary>
    /// 差分ZIP情報（地図情報XML の MAP_D_DIFF 要素 1 件分）
    /// </summary>
    /// <remarks>
    /// 辞書のキーは Name の先頭15文字（適用元の地図バージョン）。
    /// </remarks>
    public class DiffZip
    {
        /// <summary>ファイル名（@name）</summary>
        public string Name { get; set; }

        /// <summary>MD5 チェックサム（@md5sum）</summary>
        public string Md5sum { get; set; }

        /// <summary>ダウンロード URL のフォルダ（@path）</summary>
        public string Path { get; set; }

        /// <summary>年（@yyyy）</summary>
        public string Yyyy { get; set; }

        /// <summary>月（@mm）</summary>
        public string Mm { get; set; }

        /// <summary>適用後の地図バージョン（@ver）</summary>
        public string Ver { get; set; }

        /// <summary>ファイルサイズ（@size）</summary>
        public long Size { get; set; }

        /// <summary>ダウンロード対象か</summary>
        public bool isDownload { get; set; }
    }
}
