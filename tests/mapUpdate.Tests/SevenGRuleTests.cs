/*
 * Checks the 7G rules that follow the licence check by building small MAP_INFO catalogues from
 * string helpers and calling selection routines directly, including private members of
 * frm007MapInfo and frm010MapUpdate through reflection. M, All and Diff build monthly, full-data
 * and diff-zip nodes, and Catalogue wraps them with a considered year-month of 202505 under one
 * CMU range. Several tests write static state on common such as Mi, Is7G, Is7GK and SdDrive, then
 * reset the flags they set in finally, because all tests in the collection share that state.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using mapUpdate.Util;
using Xunit;

namespace mapUpdate.Tests
{
    /// <summary>ライセンス確認の後ろの 7G の規則: 更新対象、年度行、差分ZIPの連鎖、カードへの書き込みと削除</summary>
    [Collection("env")]
    public class SevenGRuleTests
    {
        readonly TestEnv env;
        public SevenGRuleTests(TestEnv env) { this.env = env; }

        /// <summary>
        /// The CMU range attribute, which is passed to each lookup to choose the CMU block.
        /// </summary>
        const string CMU = "7.0~7.9";
        /// <summary>
        /// In the Diff entries below, D1 carries version MMM250601000001 (June) and D2 carries
        /// MMM250701000001 (July).
        /// </summary>
        const string D1 = "MMM250501000001_0601_diff.zip", D2 = "MMM250601000001_0701_diff.zip";
        /// <summary>
        /// The card copy of D1 holds these bytes. Their MD5 and length of 5 go into the catalogue
        /// so that the card file can match it.
        /// </summary>
        static readonly byte[] Zip1 = { 1, 2, 3, 4, 5 };

        // 月次 MAP (配信日の年月を MAP_DELIVERY_DATE に入れる)
        static string M(string mm, string ver, string date, string no = "1")
        {
            // MAP_DELIVERY_DATE takes the first six characters of the release date, so "20250501"
            // gives "202505" followed by the delivery suffix. Each monthly map lists two checksum
            // file names, and ROOT.DAT is the top-level one.
            return "<MONTH mm='" + mm + "'><MAP no='" + no + "'><MAP_VERSION>" + ver + "</MAP_VERSION><MAP_RELEASE_DATE>" + date
                + "</MAP_RELEASE_DATE><MAP_DELIVERY_DATE>" + date.Substring(0, 6) + "配信</MAP_DELIVERY_DATE><MAP_SIZE>1K</MAP_SIZE>"
                + "<CHECK_SUM><FILE_NAME>MAP/M7G0001.DAT</FILE_NAME></CHECK_SUM><CHECK_SUM><FILE_NAME>ROOT.DAT</FILE_NAME></CHECK_SUM></MAP></MONTH>";
        }

        // 全データ MAP
        static string All(string ver, string date)
        {
            return "<MAP no='1'><MAP_VERSION_ALL>" + ver + "</MAP_VERSION_ALL><MAP_RELEASE_DATE>" + date
                + "</MAP_RELEASE_DATE><MAP_SIZE>1K</MAP_SIZE><CHECK_SUM><FILE_NAME>MAP/VERLIST.TXT</FILE_NAME></CHECK_SUM></MAP>";
        }

        static string Diff(string name, string ver, string mm, string md5, int size)
        {
            // The year is fixed at 2025 and the path at diff, so only the name, version, month,
            // hash and size vary.
            return "<MAP_D_DIFF name='" + name + "' md5sum='" + md5 + "' path='diff' yyyy='2025' mm='" + mm + "' ver='" + ver + "' size='" + size + "'/>";
        }

        // みなし年月 202505。2025年6月分はみなし年月より後。
        static readonly string Years = "<YEAR yyyy='2024'>" + M("10", "MMM241001000001", "20241001") + All("ALL2024", "20241001") + "</YEAR>"
            + "<YEAR yyyy='2025'>" + M("4", "MMM250401000001", "20250401") + M("5", "MMM250501000001", "20250501")
            + M("6", "MMM250601000001", "20250601") + All("ALL2025", "20250401") + "</YEAR>";

        static string Catalogue(string cmuBody)
        {
            // NOW_DATE 20250515 and CONSIDER_YEAR_MONTH 202505 place the considered month at May
            // 2025.
            return "<MAP_INFO><CODE>0</CODE><NOW_DATE>20250515</NOW_DATE><GEN model='7.0'><CONSIDER_YEAR_MONTH>202505</CONSIDER_YEAR_MONTH>"
                + "<CMU range='" + CMU + "' version='cmu7g'>" + cmuBody + "</CMU></GEN></MAP_INFO>";
        }

        static XmlDocument Doc(string xml)
        {
            var d = new XmlDocument();
            d.LoadXml(xml);
            return d;
        }

        static string Ver(XmlNode map)
        {
            // Returns null for a null node so that a missing result reaches Assert.Null. Monthly
            // nodes carry MAP_VERSION and full-data nodes carry MAP_VERSION_ALL.
            return map == null ? null : (map.SelectSingleNode("MAP_VERSION") ?? map.SelectSingleNode("MAP_VERSION_ALL")).InnerText;
        }

        static object Call(object o, string name, params object[] args)
        {
            // Only non-public instance methods are found. Reflection writes ref and out results
            // back into the args array, which the diff test reads as a[3] and s[0].
            return o.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(o, args);
        }

        static void Set(object o, string name, object v)
        {
            // Public and non-public instance fields are both reachable.
            o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).SetValue(o, v);
        }

        [Fact]
        public void TargetIsConsideredMonthWithinLimitElseLatestReleaseBeforeLimit()
        {
            var doc = Doc(Catalogue(Years));
            // みなし月の配信が期限内ならそれ (後の6月分も期限内でも)、期限外なら期限内で最新の配信
            Assert.Equal("MMM250501000001", Ver(MapInfoXml.getNewOrLimitDateMapNode7G(doc, CMU, 20250701)));
            Assert.Equal("MMM250401000001", Ver(MapInfoXml.getNewOrLimitDateMapNode7G(doc, CMU, 20250430)));
            // 全データは年度単位
            Assert.Equal("ALL2025", Ver(MapInfoXml.getNewOrLimitDateALLMapNode7G(doc, CMU, 20250401)));
            Assert.Equal("ALL2024", Ver(MapInfoXml.getNewOrLimitDateALLMapNode7G(doc, CMU, 20250331)));
            // みなし月に2つあればデータ不正 (null)
            var two = Doc(Catalogue("<YEAR yyyy='2025'>" + M("5", "MMM250501000001", "20250501") + M("5", "MMM250502000001", "20250502", "2") + "</YEAR>"));
            // Two maps for month 5 of the considered year make the lookup return null, even with a
            // far limit.
            Assert.Null(MapInfoXml.getNewOrLimitDateMapNode7G(two, CMU, 20260331));
        }

        [Fact]
        public void Target7GKIsConsideredYearOnlyInThirdYearElseYearLimitMinus4()
        {
            var doc = Doc(Catalogue(Years));
            // is7GKUpdate is cleared before each call, so each assertion sees only that call's
            // flag.
            common.Is7GK = true;
            try
            {
                common.is7GKUpdate = false;
                Assert.Equal("MMM250501000001", Ver(MapInfoXml.getNewOrLimitDateMapNode7G(doc, CMU, 20260331)));
                Assert.True(common.is7GKUpdate);
                common.is7GKUpdate = false;
                // With a limit of 20280331, the October 2024 map is chosen, the flag stays false
                // and year7GKUpdate is set to 2027.
                Assert.Equal("MMM241001000001", Ver(MapInfoXml.getNewOrLimitDateMapNode7G(doc, CMU, 20280331)));
                Assert.False(common.is7GKUpdate);
                Assert.Equal(2027, common.year7GKUpdate);
            }
            finally { common.Is7GK = false; }
        }

        [Fact]
        public void YearRowsShowLastReleaseUpToConsideredMonthAndLimit()
        {
            common.Mi = Catalogue(Years);
            common.Is7G = true;
            var f = new frm007MapInfo();
            try
            {
                Set(f, "firstRegistYear", "2022");
                Set(f, "updateLimitYear", "2026");
                Set(f, "updateLimitMonth", "03");
                Set(f, "updateLimitDate", "31");
                // getUpdMapInfo returns rows separated by blank lines, and Rows reduces each row
                // to its year and last word.
                string rows = (string)Call(f, "getUpdMapInfo", CMU);
                // The rows run from first registration in 2022 through the limit year. 2023 has no
                // delivery, 2024's last delivery is October, and 2025 stops at the considered
                // month of May.
                Assert.Equal(new[] { "2022 使用開始", "2023 未配信", "2024 202410配信", "2025 202505配信" }, Rows(rows));
                // 期限で5月分が外れる。期間延長は1行前から
                Set(f, "updateLimitYear", "2025");
                Set(f, "updateLimitMonth", "04");
                Set(f, "isExtendLimit", true);
                rows = (string)Call(f, "getUpdMapInfo", CMU);
                Assert.Equal(new[] { "2021 使用開始", "2022 未配信", "2023 未配信", "2024 202410配信", "2025 202504配信" }, Rows(rows));
            }
            finally { common.Is7G = false; f.Dispose(); }
        }

        static string[] Rows(string text)
        {
            // The first four characters give the year and the text after the last space gives the
            // status. For example, a row ending in 202410 followed by the delivery suffix becomes
            // "2024" plus that word.
            return text.Split(new[] { "\r\n\r\n" }, StringSplitOptions.None)
                .Select(r => r.Substring(0, 4) + " " + r.Substring(r.LastIndexOf(' ') + 1)).ToArray();
        }

        /// <summary>差分ZIPの連鎖: カードの差分 → サーバの差分版までの提示 → ダウンロードする差分</summary>
        [Fact]
        public void DiffChainContinuesFromVerifiedCardZipsToServerDiffVersion()
        {
            // The card is a plain folder rather than a mount, and SdDrive points at it with a
            // trailing slash.
            string card = Path.Combine(TestEnv.Root, "diffcard");
            Directory.CreateDirectory(Path.Combine(card, "MAP"));
            File.WriteAllBytes(Path.Combine(card, "MAP", D1), Zip1);
            // The hash is lowercased to match the catalogue form. D2 is not on the card, so its
            // hash is arbitrary and only its size of 300 matters for the download total.
            string md5 = Stubs.MapServer.md5Bytes(Zip1).ToLower();
            common.Mi = Catalogue(Years + "<MAP_D_DIFFS>" + Diff(D1, "MMM250601000001", "6", md5, Zip1.Length)
                + Diff(D2, "MMM250701000001", "7", "0123456789abcdef0123456789abcdef", 300) + "</MAP_D_DIFFS>");
            common.Is7G = true;
            common.SdDrive = card + "/";
            common.isAllUpdate = false;
            var f = new frm007MapInfo();
            try
            {
                foreach (string n in new[] { "updateMapVersionYear", "currentMapVersionYear", "updateMapAllVersionYear", "currentAllMapVersionYear" })
                    Set(f, n, "2025");
                Set(f, "updateMapVersionMonth", "5");
                Set(f, "currentMapVersionMonth", "5");
                Set(f, "updateMapVersion", "MMM250501000001");
                Set(f, "updateDiffMapVer", "MMM250701000001");
                // The current version is written as the monthly and full versions joined by @.
                string cur = "MMM250501000001@ALL2025";

                // カードの差分が正しければ6月分まで適用済み、7月分だけを差分のみで取る
                object[] a = { cur, "MMM250501000001", new[] { D1 }, null, false };
                Call(f, "getDiffVersionList7G", a);
                Assert.Equal("2025年6月度版まで同梱", a[3]);
                Assert.Equal("2025年7月度版まで同梱", Call(f, "getDiffVersionLatest7G", cur, "MMM250701000001"));
                Assert.True(common.ShouldUpdateOnlyDiff);
                // s boxes the long that getUpdateDiffInfo fills by reference. With only D2 to
                // fetch, it becomes 300.
                object[] s = { 0L };
                Assert.True((bool)Call(f, "getUpdateDiffInfo", s));
                Assert.Equal(new[] { D2 }, common.dicDiffFilename.ToArray());
                Assert.Equal(new[] { D2 }, common.dicDiffZip.Values.Where(z => z.isDownload).Select(z => z.Name).ToArray());
                Assert.Equal(300L, s[0]);

                // 大きさが違えば適用済みとせず、6月分から取り直す
                File.WriteAllBytes(Path.Combine(card, "MAP", D1), Zip1.Take(4).ToArray());
                Call(f, "getDiffVersionList7G", a);
                Assert.Equal("なし", a[3]);
                Call(f, "getDiffVersionLatest7G", cur, "MMM250701000001");
                Assert.True((bool)Call(f, "getUpdateDiffInfo", s));
                Assert.Equal(new[] { D1, D2 }, common.dicDiffFilename.OrderBy(x => x).ToArray());

                // サーバの差分版に届かなければ差分は無し
                Set(f, "updateDiffMapVer", "MMM250801000001");
                Assert.Equal("なし", Call(f, "getDiffVersionLatest7G", cur, "MMM250801000001"));
                Assert.False((bool)Call(f, "getUpdateDiffInfo", s));
                Assert.Empty(common.dicDiffFilename);
                Assert.DoesNotContain(common.dicDiffZip.Values, z => z.isDownload);
            }
            finally { common.Is7G = false; common.SdDrive = ""; f.Dispose(); }
        }

        /// <summary>OZK と VLF (更新情報) のカードへの書き込み</summary>
        [Fact]
        public void OzkAndVlfAreWrittenToCardMapFolder()
        {
            string card = env.NewCard("card7gw", true), map = Path.Combine(card, "MAP");
            env.Insert(card, 'W');
            try
            {
                // sdInsertCK must return "0" for the inserted 7G card before the write calls
                // below, and Is7G confirms that the card was detected as 7G.
                Assert.Equal("0", common.sdInsertCK("007", false));
                Assert.True(common.Is7G);
                byte[] ozk = { 9, 8, 7 }, vlf = { 1, 2, 3, 4 }, old = File.ReadAllBytes(Path.Combine(map, "m7g.vlf"));
                // The OZK is written to the card and also kept per drive in DriveOzk.
                common.writeOzk(ozk);
                Assert.Equal(ozk, File.ReadAllBytes(Path.Combine(map, "m7g.ozk")));
                Assert.Equal(ozk, common.DriveOzk[common.SdDrive]);

                // チェックサムが合わなければ書かない
                common.Vlf = vlf;
                // A checksum taken from the OZK bytes does not match the VLF, so the write returns
                // E999 and the old file stays.
                common.VlfCheckSum = Stubs.MapServer.md5Bytes(ozk);
                Assert.Equal("E999", common.writeCpyGrd7G());
                Assert.Equal(old, File.ReadAllBytes(Path.Combine(map, "m7g.vlf")));
                common.VlfCheckSum = Stubs.MapServer.md5Bytes(vlf).ToLower();
                Assert.Equal("0", common.writeCpyGrd7G());
                Assert.Equal(vlf, File.ReadAllBytes(Path.Combine(map, "m7g.vlf")));
                Assert.Equal(vlf, common.DriveVlf[common.SdDrive][0]);

                // With the card removed, the same write returns E008.
                env.Remove('W');
                Assert.Equal("E008", common.writeCpyGrd7G());
            }
            finally { env.Remove('W'); common.sdInsertCK("007", false); common.Vlf = null; common.VlfCheckSum = null; }
        }

        /// <summary>書き込み前の 7G カードの削除: 更新対象の最上位の項目を消し、NOW_DATA とライセンスファイルは残す</summary>
        [Fact]
        public void CardCleanupDeletesTargetTopLevelEntriesButKeepsNowDataAndLicenceFiles()
        {
            string card = env.NewCard("card7gd", true);
            // ROOT.DAT is a top-level checksum entry in the target monthly map, KEEP.TXT is not,
            // and MAP/SUB is a nested folder.
            File.WriteAllText(Path.Combine(card, "ROOT.DAT"), "x");
            File.WriteAllText(Path.Combine(card, "KEEP.TXT"), "x");
            Directory.CreateDirectory(Path.Combine(card, "MAP", "SUB"));
            File.WriteAllText(Path.Combine(card, "MAP", "SUB", "S.DAT"), "x");
            env.Insert(card, 'D');
            common.Mi = Catalogue(Years);
            var f7 = new frm007MapInfo();
            frm010MapUpdate f10 = null;
            try
            {
                Assert.Equal("0", common.sdInsertCK("007", false));
                f7.selectedCmuDisp = CMU;
                Set(f7, "updateMapVersion", "MMM250501000001");
                Set(f7, "updateMapAllVersion", "ALL2025");
                Set(f7, "updateMapVersionYear", "2025");
                f10 = new frm010MapUpdate(f7);
                Assert.True((bool)Call(f10, "deleteSDData"));
                // Paths are sorted ordinally, so "MAP/NOW_DATA" comes before "MAP/m7g.lcf" and '.'
                // sorts before 'B'. ROOT.DAT is gone, while KEEP.TXT, NOW_DATA and the lcf/vlf
                // files remain.
                Assert.Equal("KEEP.TXT MAP/NOW_DATA MAP/m7g.lcf MAP/m7g.vlf MAP/m7gB.lcf MAP/m7gB.vlf MAP/m7gC.lcf MAP/m7gC.vlf",
                    string.Join(" ", Directory.GetFiles(card, "*", SearchOption.AllDirectories).Select(p => p.Substring(card.Length + 1)).OrderBy(p => p, StringComparer.Ordinal)));
                Assert.False(Directory.Exists(Path.Combine(card, "MAP", "SUB")));
            }
            finally { env.Remove('D'); common.sdInsertCK("007", false); f7.Dispose(); if (f10 != null) f10.Dispose(); }
        }
    }
}
