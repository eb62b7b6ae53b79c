/*
 * Holds a directory path and a list of file entries; Clear empties the path and clears the
 * existing list in place.
 */
using System.Collections.Generic;
namespace mapUpdate.ErrorInfo
{
    class FileListInfo
    {
        // ディレクトリパス
        public string FilePath { get; set; }

        // ファイル一覧
        public List<string> FileList { get; set; }

        public void Clear()
        {
            this.FilePath = string.Empty;
            if (this.FileList != null)
            {
                this.FileList.Clear();
            }
        }
    }
}
