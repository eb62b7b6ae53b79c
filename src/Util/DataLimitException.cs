/*
 * Defines an exception with a fixed message, raised when a file listing reaches its count limit.
 */
using System;

namespace mapUpdate.Util
{
    /// <summary>
    /// ファイル一覧取得の件数上限到達例外（FileUtil.GetAllFilesInfo が探索を打ち切るために使用）
    /// </summary>
    public class DataLimitException : Exception
    {
        public DataLimitException()
            : base("ファイル一覧の取得件数が上限に達しました。")
        {
        }
    }
}
