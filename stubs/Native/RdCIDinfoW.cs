// RdCIDinfoW の代替（スタンドイン）:
// 本物は SD カードの CID レジスタを読むベンダー製ネイティブライブラリで、ここでは入手できない。
// このスタンドインは、ドライブ番号（1='A' … 26='Z'）と同じ文字を持つ準備済みドライブを探し、
// そのドライブの横にあるテキストファイル「<ドライブ名>.cid」（例 /media/E → /media/E.cid、16 進 32 桁）
// から CID 16 バイトを読む。
// ドライブ文字：Windows では Name の先頭文字（"E:\" → 'E'）、ここではマウントポイントの最後の要素（"/media/E" → 'E'）。
using System;
using System.IO;

namespace mapUpdate
{
    /// <summary>
    /// SD カード CID 読み取りライブラリ（スタンドイン）
    /// </summary>
    internal static class RdCIDinfoW
    {
        /// <summary>
        /// CID 情報読み取り
        /// </summary>
        /// <param name="driveNo">ドライブ番号（1='A' … 26='Z'）</param>
        /// <param name="buf">CID 格納先（先頭 16 バイトに CID）</param>
        /// <param name="sheetsCnt">未使用</param>
        /// <param name="realName">未使用</param>
        /// <returns>1：正常　0：異常</returns>
        public static int RdCIDinfo(uint driveNo, byte[] buf, uint[] sheetsCnt, byte[] realName)
        {
            if (driveNo < 1 || driveNo > 26 || buf == null || buf.Length < 16)
            {
                return 0;
            }
            char letter = (char)('A' + driveNo - 1);

            try
            {
                foreach (DriveInfo drive in DriveInfo.GetDrives())
                {
                    string name = drive.Name.TrimEnd('\\', '/');
                    string segment;
                    if (name.Length == 2 && name[1] == ':')
                    {
                        // Windows："E:\" → 'E'
                        segment = name.Substring(0, 1);
                    }
                    else
                    {
                        // Mono：マウントポイントの最後の要素（"/media/E" → "E"）
                        segment = Path.GetFileName(name);
                    }
                    if (segment.Length != 1 || char.ToUpperInvariant(segment[0]) != letter)
                    {
                        continue;
                    }
                    if (!drive.IsReady)
                    {
                        return 0;
                    }

                    // CID ファイル（16 進 32 桁）
                    string cidFile = name + ".cid";
                    if (!File.Exists(cidFile))
                    {
                        return 0;
                    }
                    string hex = File.ReadAllText(cidFile).Trim();
                    if (hex.Length != 32)
                    {
                        return 0;
                    }
                    for (int i = 0; i < 16; i++)
                    {
                        buf[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
                    }
                    return 1;
                }
            }
            catch (Exception)
            {
                // 読めない場合は異常
                return 0;
            }
            return 0;
        }
    }
}
