// ============================================================================
// 地図更新サーバのスタンドイン（代替品）の見本データ作成
//   本物の地図更新サーバとその地図データはここでは入手できないため、
//   小さな見本のデータフォルダと、それに合う見本のSDカードフォルダを作る。
//   地図ファイルの中身は擬似乱数の詰め物、ライセンスファイル類も本物ではない詰め物。
// ============================================================================
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace mapUpdate.Stubs
{
    /// <summary>
    /// 見本データ作成
    /// </summary>
    public static class SampleData
    {
        /// <summary>旧世代の見本：現行版（カードの地図）</summary>
        public const string OLD_CURRENT = "KWI240401000001";
        /// <summary>旧世代の見本：新しい版</summary>
        public const string OLD_NEWER = "KWI250401000001";
        /// <summary>7Gの見本：現行版（カードの地図）</summary>
        public const string G7_CURRENT = "MMM250401000001";
        /// <summary>7Gの見本：新しい版</summary>
        public const string G7_NEWER = "MMM250501000001";
        /// <summary>7Gの見本：全データ版</summary>
        public const string G7_ALL = "ALL2025";

        /// <summary>
        /// 見本データフォルダとSDカードフォルダを作る
        /// </summary>
        /// <param name="dataDir">データフォルダ（settings.xml は既存なら残す）</param>
        /// <param name="cardDir">SDカードフォルダ（空であること）。CIDは「cardDir.cid」に書く。</param>
        /// <param name="is7g">true: 7Gカード、false: 旧世代カード</param>
        /// <returns>カードのCID（32桁16進）</returns>
        public static string Create(string dataDir, string cardDir, bool is7g)
        {
            dataDir = Path.GetFullPath(dataDir);
            cardDir = Path.GetFullPath(cardDir).TrimEnd('/', '\\');
            if (Directory.Exists(cardDir) && Directory.GetFileSystemEntries(cardDir).Length > 0)
            {
                throw new IOException("SDカードフォルダが空ではありません:" + cardDir);
            }
            Directory.CreateDirectory(dataDir);
            Directory.CreateDirectory(cardDir);

            // 設定（既存ならSUMを変えないよう残す）
            string settings = Path.Combine(dataDir, "settings.xml");
            if (!File.Exists(settings))
            {
                new XElement("SETTINGS",
                    new XElement("TOOL_VERSION", "1.2.11"),
                    new XElement("SUM", randomText(24)),
                    new XElement("CONSIDER_YEAR", "2025"),
                    new XElement("CONSIDER_YEAR_MONTH", "202505"),
                    new XElement("VOLUME_SIZE", "4k"),
                    new XElement("MAINTENANCE_INFO", "ただいまメンテナンス中です。しばらくしてから再度お試しください。")).Save(settings);
            }

            // 旧世代（5G/6.5G）：カードのルートにファイルを置く
            string k2404 = writeMap(dataDir, "K2404", "5.0~5.9", "cmu5x", null, "2024", null, OLD_CURRENT, null, "2024年4月配信", null);
            writeAllData(k2404, OLD_CURRENT);
            writeRandom(Path.Combine(k2404, "MAP0001.DAT"), 3000, 11);
            writeRandom(Path.Combine(k2404, "MAP0002.DAT"), 2500, 12);
            writeRandom(Path.Combine(k2404, "STATION.KWI"), 700, 13);

            string k2504 = writeMap(dataDir, "K2504", "5.0~5.9", "cmu5x", null, "2025", null, OLD_NEWER, null, "2025年4月配信", null);
            writeAllData(k2504, OLD_NEWER);
            writeRandom(Path.Combine(k2504, "MAP0001.DAT"), 3100, 21);
            writeRandom(Path.Combine(k2504, "MAP0002.DAT"), 2600, 22);
            writeRandom(Path.Combine(k2504, "MAP0003.DAT"), 1800, 23);
            writeRandom(Path.Combine(k2504, "STATION.KWI"), 720, 24);

            // 7G（model 7.0）：月次分は files、全データ分は allfiles
            string[] g7 = { "M2504", G7_CURRENT, "4", "20250401", "2025年4月配信", "M2505", G7_NEWER, "5", "20250501", "2025年5月配信" };
            for (int i = 0; i < g7.Length; i += 5)
            {
                string files = writeMap(dataDir, g7[i], "7.0~7.9", "cmu7g", "7.0", "2025", g7[i + 2], g7[i + 1], g7[i + 3], g7[i + 4], G7_ALL);
                Directory.CreateDirectory(Path.Combine(files, "MAP"));
                File.WriteAllText(Path.Combine(files, "MAP", "NOW_DATA"), "1," + g7[i + 1] + ",0\r\n", Encoding.ASCII);
                writeRandom(Path.Combine(files, "MAP", "M7G0001.DAT"), 2000 + i * 10, 31 + i);
                writeRandom(Path.Combine(files, "MAP", "M7G0002.DAT"), 1500 + i * 10, 32 + i);
                string all = Path.Combine(Path.GetDirectoryName(files), "allfiles");
                Directory.CreateDirectory(Path.Combine(all, "MAP"));
                File.WriteAllText(Path.Combine(all, "MAP", "VERLIST.TXT"), G7_ALL, Encoding.ASCII);
                writeRandom(Path.Combine(all, "MAP", "A7G0001.DAT"), 2500, 41);
            }

            // SDカード
            byte[] cid = makeCid(is7g ? "m7g01" : "SDNAV");
            string cidHex = BitConverter.ToString(cid).Replace("-", "");
            if (is7g)
            {
                copyTree(Path.Combine(dataDir, "maps", "M2504", "files"), cardDir);
                copyTree(Path.Combine(dataDir, "maps", "M2504", "allfiles"), cardDir);
                // ライセンス類（本物ではない詰め物）
                string map = Path.Combine(cardDir, "MAP");
                string[] lic = { "m7g.vlf", "m7g.lcf", "m7gB.lcf", "m7gC.lcf", "m7gB.vlf", "m7gC.vlf", "m7g.ozk" };
                for (int i = 0; i < lic.Length; i++)
                {
                    writeRandom(Path.Combine(map, lic[i]), 256, 51 + i);
                }
            }
            else
            {
                copyTree(Path.Combine(dataDir, "maps", "K2404", "files"), cardDir);
                // LCINFO.KWI：512バイト、[0..15] CID、[16..31] 地図バージョン、[32..63] VIN（初期値＝0）
                byte[] lcinfo = new byte[512];
                Array.Copy(cid, 0, lcinfo, 0, 16);
                byte[] ver = Encoding.ASCII.GetBytes(OLD_CURRENT);
                Array.Copy(ver, 0, lcinfo, 16, Math.Min(16, ver.Length));
                File.WriteAllBytes(Path.Combine(cardDir, "LCINFO.KWI"), lcinfo);
            }
            File.WriteAllText(cardDir + ".cid", cidHex, Encoding.ASCII);

            Console.WriteLine("データフォルダ: " + dataDir);
            Console.WriteLine("SDカードフォルダ: " + cardDir + (is7g ? " (7G)" : " (旧世代)"));
            Console.WriteLine("CID: " + cidHex + " (" + cardDir + ".cid)");
            Console.WriteLine("起動: mono MapServer.exe --port 8480 --data " + dataDir);
            return cidHex;
        }

        /// <summary>
        /// 地図バージョンの説明（map.xml）を書き、files フォルダを返す
        /// </summary>
        private static string writeMap(string dataDir, string name, string cmuRange, string cmuVersion, string model,
            string year, string month, string mapVersion, string releaseDate, string deliveryDate, string mapVersionAll)
        {
            string dir = Path.Combine(dataDir, "maps", name);
            if (Directory.Exists(dir))
            {
                Directory.Delete(dir, true);
            }
            string files = Path.Combine(dir, "files");
            Directory.CreateDirectory(files);
            XElement d = new XElement("MAP_DESC",
                new XElement("CMU_RANGE", cmuRange),
                new XElement("CMU_VERSION", cmuVersion));
            if (model != null)
            {
                d.Add(new XElement("MODEL", model));
            }
            d.Add(new XElement("YEAR", year));
            if (month != null)
            {
                d.Add(new XElement("MONTH", month), new XElement("NO", "1"));
            }
            d.Add(new XElement("MAP_VERSION", mapVersion));
            if (releaseDate != null)
            {
                d.Add(new XElement("MAP_RELEASE_DATE", releaseDate));
            }
            d.Add(new XElement("MAP_DELIVERY_DATE", deliveryDate));
            if (mapVersionAll != null)
            {
                d.Add(new XElement("MAP_VERSION_ALL", mapVersionAll));
            }
            d.Save(Path.Combine(dir, "map.xml"));
            return files;
        }

        /// <summary>
        /// AllData.KWI：2048バイト、オフセット424から地図バージョン（ASCII）とNUL
        /// </summary>
        private static void writeAllData(string dir, string version)
        {
            int seed = 0;
            foreach (char c in version)
            {
                seed = seed * 31 + c;
            }
            byte[] b = pseudoRandom(2048, seed & 0x7fffffff);
            byte[] v = Encoding.ASCII.GetBytes(version);
            Array.Copy(v, 0, b, 424, v.Length);
            b[424 + v.Length] = 0;
            File.WriteAllBytes(Path.Combine(dir, "AllData.KWI"), b);
        }

        /// <summary>
        /// 擬似乱数の詰め物ファイル
        /// </summary>
        private static void writeRandom(string path, int size, int seed)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, pseudoRandom(size, seed));
        }

        private static byte[] pseudoRandom(int size, int seed)
        {
            byte[] b = new byte[size];
            new Random(seed).NextBytes(b);
            return b;
        }

        /// <summary>
        /// CID（16バイト）：[3..7] 製品名、[9..12] シリアルは乱数
        /// </summary>
        private static byte[] makeCid(string productName)
        {
            byte[] cid = new byte[16];
            byte[] rnd = new byte[5];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(rnd);
            }
            cid[0] = 0x1B;
            cid[1] = (byte)'S';
            cid[2] = (byte)'M';
            Array.Copy(Encoding.ASCII.GetBytes(productName), 0, cid, 3, 5);
            cid[8] = 0x10;
            Array.Copy(rnd, 0, cid, 9, 4);
            cid[13] = 0x01;
            cid[14] = 0x19;
            cid[15] = (byte)(rnd[4] | 1);
            return cid;
        }

        /// <summary>
        /// 英数字の乱数文字列（SUM用）
        /// </summary>
        private static string randomText(int length)
        {
            const string chars = "ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnpqrstuvwxyz23456789";
            byte[] rnd = new byte[length];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(rnd);
            }
            StringBuilder sb = new StringBuilder();
            foreach (byte b in rnd)
            {
                sb.Append(chars[b % chars.Length]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// フォルダ配下を複写
        /// </summary>
        private static void copyTree(string src, string dst)
        {
            foreach (string f in Directory.GetFiles(src, "*", SearchOption.AllDirectories))
            {
                string to = Path.Combine(dst, f.Substring(src.Length).TrimStart('/', '\\'));
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(f, to, true);
            }
        }
    }
}
