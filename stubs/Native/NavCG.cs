// NavCG の代替（スタンドイン）:
// 本物はナビのコピーガード（LCINFO.KWI）を扱うベンダー製ネイティブライブラリで、ここでは入手できない。
// このスタンドインは、common.writeCpyGrd が書く LCINFO.KWI の形式（512 バイト。[0..15] CID、
// [16..31] 地図バージョン（ASCII, NUL 埋め）、[32..63] VIN 領域（全て 0x00 = 初期値）、残り 0x00）を読む。
using System;

namespace mapUpdate
{
    /// <summary>
    /// コピーガードライブラリ（スタンドイン）
    /// </summary>
    internal static class NavCG
    {
        /// <summary>VIN 領域の開始位置</summary>
        private const int VIN_OFFSET = 32;

        /// <summary>VIN 領域の長さ</summary>
        private const int VIN_LENGTH = 32;

        /// <summary>
        /// SD コピーガード VIN 初期値チェック
        /// </summary>
        /// <param name="lcinfo">LCINFO.KWI の内容</param>
        /// <returns>0：VIN 初期値（または VIN 領域なし）　1：VIN あり</returns>
        public static int fs_nav_SDCpyGrdInitChk(byte[] lcinfo)
        {
            if (lcinfo == null || lcinfo.Length < VIN_OFFSET + VIN_LENGTH)
            {
                return 0;
            }
            for (int i = VIN_OFFSET; i < VIN_OFFSET + VIN_LENGTH; i++)
            {
                if (lcinfo[i] != 0x00)
                {
                    return 1;
                }
            }
            return 0;
        }
    }
}
