/*
 * Looks up MAP nodes for the 7.0 model in a map information XmlDocument, filtered by a CMU range
 * attribute. The two getNewOrLimit methods first look for one map released no later than an
 * integer limit, in the year and month named by CONSIDER_YEAR_MONTH. They add an extra year rule
 * when common.Is7GK is set. When nothing qualifies there, they take the latest eligible map in any
 * year. The first of them also writes common.year7GKUpdate and common.is7GKUpdate. The two
 * getMapNode methods find a MAP by exact version text. Every method logs its start and end, and
 * logs then rethrows any exception.
 */
namespace mapUpdate.Util
{

    using System;
    using System.Collections.Generic;

    class MapInfoXml
    {
        /// <summary>
        /// MAPノード取得
        /// </summary>
        /// <param name="mapInfoXml"></param>
        /// <param name="pSelectedCmuVersion"></param>
        /// <param name="updateLimit"></param>
        /// <returns></returns>
        public static System.Xml.XmlNode getNewOrLimitDateMapNode7G(System.Xml.XmlDocument mapInfoXml, string pSelectedCmuVersion, int updateLimit)
        {
            // Release dates and updateLimit are compared as plain integers, so both must share one
            // digit layout; updateLimit / 10000 drops the last four digits, so 20240331 gives
            // 2024.
            common.writeLog(common.ErrorLevel.Level3, "7GDL可能最新MAPノード取得");

            try
            {
                System.Xml.XmlNode result = null;

                System.Xml.XmlDocument xmldoc1 = mapInfoXml;

                //update file sample has months which have only one element but are not the latest;
                //so we now need to find the latest month/year that has a better map than the limit date
                System.String lastYearMonth7G = xmldoc1.DocumentElement.SelectSingleNode("GEN[@model='7.0']/CONSIDER_YEAR_MONTH").InnerText;

                // CONSIDER_YEAR_MONTH needs at least six characters. The first four go to
                // lastMonth7G and select the YEAR yyyy attribute; the next two go to lastYear7G. A
                // missing node gives a NullReferenceException and a short value gives an
                // ArgumentOutOfRangeException, and both are logged and rethrown.
                System.String lastMonth7G = lastYearMonth7G.Substring(0, 4);
                System.String lastYear7G = lastYearMonth7G.Substring(4, 2);

                // Parsing and printing drops a leading zero, so "202305" matches MONTH mm='5', not
                // mm='05'.
                System.String yearConsider7G = int.Parse(lastYear7G).ToString();

                int year7GDL = updateLimit / 10000;

                // The same four leading characters as an integer, compared below with the limit
                // year minus one.
                int lastYear7GInt = int.Parse(lastMonth7G);

                // Values are placed inside single-quoted XPath literals, so pSelectedCmuVersion
                // must not contain an apostrophe.
                System.Xml.XmlNodeList mapReleaseDateList = xmldoc1.DocumentElement.SelectNodes("GEN[@model='7.0']/CMU[@range='" + pSelectedCmuVersion + "']/YEAR[@yyyy='" + lastMonth7G + "']/MONTH[@mm='" + yearConsider7G + "']/MAP/MAP_RELEASE_DATE");
                List<System.Xml.XmlNode> mapXmlNodeListDL = new List<System.Xml.XmlNode>();
                for (int index = 0; index < mapReleaseDateList.Count; index++)
                {
                    System.String releaseDate = mapReleaseDateList[index].InnerText;
                    int releaseDateInt = int.Parse(releaseDate);
                    // Only maps released on or before the limit qualify, and each kept entry is
                    // the parent MAP node, not the date node.
                    if (updateLimit >= releaseDateInt)
                    {
                        mapXmlNodeListDL.Add(mapReleaseDateList[index].ParentNode);
                    }
                }
                // Exactly one match in the considered month is used; two or more return null, and
                // none falls through to the search over all years.
                if (mapXmlNodeListDL.Count == 1)
                {
                    if (common.Is7GK)
                    {
                        // Set on every Is7GK pass before the year check, so it changes even when
                        // the method later returns null; is7GKUpdate is only set to true here,
                        // never cleared.
                        common.year7GKUpdate = year7GDL - 1;
                        // Example: a limit of 20240331 gives 2024. If the considered year is 2023,
                        // this month's node is returned; otherwise the search moves to year 2020.
                        if (year7GDL - 1 == lastYear7GInt)
                        {
                            common.is7GKUpdate = true;
                            common.writeLog(common.ErrorLevel.Level3, "7GK：3年目のため、みなし年度の地図情報");
                            return mapXmlNodeListDL[0];
                        }

                        mapXmlNodeListDL.Clear();
                        common.writeLog(common.ErrorLevel.Level3, "7GK：初年度、1年目、2年目の場合。期限―4年の年度地図を応答");
                        int periodYear = year7GDL - 4;
                        // This search covers every MONTH of that year and again succeeds only when
                        // exactly one map qualifies.
                        mapReleaseDateList = xmldoc1.DocumentElement.SelectNodes("GEN[@model='7.0']/CMU[@range='" + pSelectedCmuVersion + "']/YEAR[@yyyy='" + periodYear.ToString() + "']/MONTH/MAP/MAP_RELEASE_DATE");
                        for (int index = 0; index < mapReleaseDateList.Count; index++)
                        {
                            System.String releaseDate = mapReleaseDateList[index].InnerText;
                            int releaseDateInt = int.Parse(releaseDate);
                            if (updateLimit >= releaseDateInt)
                            {
                                mapXmlNodeListDL.Add(mapReleaseDateList[index].ParentNode);
                            }
                        }
                        if (mapXmlNodeListDL.Count == 1)
                        {
                            return mapXmlNodeListDL[0];
                        }
                        return null;
                    }
                    else
                    {
                        // When common.Is7GK is false, the single match is returned directly.
                        return mapXmlNodeListDL[0];
                    }
                }
                else if (mapXmlNodeListDL.Count > 1)
                {
                    //同一年月に2つノードみつかるのはおかしい
                    return null;
                }
                // The fallback covers every year and month. The running best starts at 20180101,
                // so only dates at or above it and at or below updateLimit can be chosen; with
                // none, result stays null.
                mapReleaseDateList = xmldoc1.DocumentElement.SelectNodes("GEN[@model='7.0']/CMU[@range='" + pSelectedCmuVersion + "']/YEAR/MONTH/MAP/MAP_RELEASE_DATE");
                int latestReleaseDate = 20180101;
                for (int index = 0; index < mapReleaseDateList.Count; index++)
                {
                    System.String releaseDate = mapReleaseDateList[index].InnerText;
                    int releaseDateInt = int.Parse(releaseDate);
                    if (updateLimit >= releaseDateInt)
                    {
                        // Using <= lets a later node with the same date replace an earlier one, so
                        // the last in document order wins ties.
                        if (latestReleaseDate <= releaseDateInt)
                        {
                            latestReleaseDate = releaseDateInt;
                            result = mapReleaseDateList[index].ParentNode;
                        }
                    }
                }

                return result;
            }
            catch (Exception ex)
            {
                common.writeLog(common.ErrorLevel.Level1, ex.Message);
                common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
                // throw; keeps the original stack trace for the caller.
                throw;
            }
            finally
            {
                common.writeLog(common.ErrorLevel.Level3, "7G年度内最新MAPノード取得 END");
            }
        }



        /// <summary>
        /// Same selection as getNewOrLimitDateMapNode7G, but MAP sits directly under YEAR with no
        /// MONTH step, so only the four-digit year from CONSIDER_YEAR_MONTH selects nodes;
        /// common.year7GKUpdate and common.is7GKUpdate are left untouched.
        /// </summary>
        public static System.Xml.XmlNode getNewOrLimitDateALLMapNode7G(System.Xml.XmlDocument mapInfoXml, string pSelectedCmuVersion, int updateLimit)
        {
            common.writeLog(common.ErrorLevel.Level3, "7GDL可能最新全地図MAPノード取得");

            try
            {
                System.Xml.XmlNode result = null;

                System.Xml.XmlDocument xmldoc1 = mapInfoXml;

                //update file sample has months which have only one element but are not the latest;
                //so we now need to find the latest month/year that has a better map than the limit date
                System.String lastYearMonth7G = xmldoc1.DocumentElement.SelectSingleNode("GEN[@model='7.0']/CONSIDER_YEAR_MONTH").InnerText;

                System.String lastMonth7G = lastYearMonth7G.Substring(0, 4);
                System.String lastYear7G = lastYearMonth7G.Substring(4, 2);

                System.String yearConsider7G = int.Parse(lastYear7G).ToString();

                int year7GDL = updateLimit / 10000;

                int lastYear7GInt = int.Parse(lastMonth7G);

                // Every MAP of the considered year is filtered here, and still exactly one must
                // qualify for a direct result.
                System.Xml.XmlNodeList mapReleaseDateList = xmldoc1.DocumentElement.SelectNodes("GEN[@model='7.0']/CMU[@range='" + pSelectedCmuVersion + "']/YEAR[@yyyy='" + lastMonth7G + "']/MAP/MAP_RELEASE_DATE");
                List<System.Xml.XmlNode> mapXmlNodeListDL = new List<System.Xml.XmlNode>();
                for (int index = 0; index < mapReleaseDateList.Count; index++)
                {
                    System.String releaseDate = mapReleaseDateList[index].InnerText;
                    int releaseDateInt = int.Parse(releaseDate);
                    if (updateLimit >= releaseDateInt)
                    {
                        mapXmlNodeListDL.Add(mapReleaseDateList[index].ParentNode);
                    }
                }
                if (mapXmlNodeListDL.Count == 1)
                {
                    if (common.Is7GK)
                    {
                        // Same year rule as above: the limit year minus one must equal the
                        // considered year, or else the year four below the limit is searched.
                        if (year7GDL - 1 == lastYear7GInt)
                        {
                            common.writeLog(common.ErrorLevel.Level3, "7GK：3年目のため、みなし年度の地図情報");
                            return mapXmlNodeListDL[0];
                        }

                        mapXmlNodeListDL.Clear();
                        common.writeLog(common.ErrorLevel.Level3, "7GK：初年度、1年目、2年目の場合。期限―4年の年度地図を応答");
                        int periodYear = year7GDL - 4;
                        mapReleaseDateList = xmldoc1.DocumentElement.SelectNodes("GEN[@model='7.0']/CMU[@range='" + pSelectedCmuVersion + "']/YEAR[@yyyy='" + periodYear.ToString() + "']/MAP/MAP_RELEASE_DATE");
                        for (int index = 0; index < mapReleaseDateList.Count; index++)
                        {
                            System.String releaseDate = mapReleaseDateList[index].InnerText;
                            int releaseDateInt = int.Parse(releaseDate);
                            if (updateLimit >= releaseDateInt)
                            {
                                mapXmlNodeListDL.Add(mapReleaseDateList[index].ParentNode);
                            }
                        }
                        if (mapXmlNodeListDL.Count == 1)
                        {
                            return mapXmlNodeListDL[0];
                        }
                        return null;
                    }
                    else
                    {
                        return mapXmlNodeListDL[0];
                    }
                }
                else if (mapXmlNodeListDL.Count > 1)
                {
                    //同一年月に2つノードみつかるのはおかしい
                    return null;
                }

                // Fallback over every YEAR, with the same 20180101 floor and last-wins tie rule as
                // the month-based method.
                mapReleaseDateList = xmldoc1.DocumentElement.SelectNodes("GEN[@model='7.0']/CMU[@range='" + pSelectedCmuVersion + "']/YEAR/MAP/MAP_RELEASE_DATE");
                int latestReleaseDate = 20180101;
                for (int index = 0; index < mapReleaseDateList.Count; index++)
                {
                    System.String releaseDate = mapReleaseDateList[index].InnerText;
                    int releaseDateInt = int.Parse(releaseDate);
                    if (updateLimit >= releaseDateInt)
                    {
                        if (latestReleaseDate <= releaseDateInt)
                        {
                            latestReleaseDate = releaseDateInt;
                            result = mapReleaseDateList[index].ParentNode;
                        }
                    }
                }


                return result;
            }
            catch (Exception ex)
            {
                common.writeLog(common.ErrorLevel.Level1, ex.Message);
                common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
                throw;
            }
            finally
            {
                common.writeLog(common.ErrorLevel.Level3, "7G年度内最新全地図MAPノード取得 END");
            }
        }

        /// <summary>
        /// MAPノード取得
        /// </summary>
        /// <param name="mapInfoXml"></param>
        /// <param name="pSelectedCmuVersion"></param>
        /// <param name="mapVersion"></param>
        /// <returns></returns>
        public static System.Xml.XmlNode getMapNode7G(System.Xml.XmlDocument mapInfoXml, string pSelectedCmuVersion, System.String mapVersion)
        {
            common.writeLog(common.ErrorLevel.Level3, "7G指定MAPノード取得：" + mapVersion);

            try
            {
                System.Xml.XmlNode result = null;

                System.Xml.XmlDocument xmldoc1 = mapInfoXml;

                // Returns the first MAP, in document order, whose MAP_VERSION text equals
                // mapVersion exactly; the trailing /.. steps up from the version element to its
                // MAP. No match returns null, and mapVersion must not contain an apostrophe.
                result = xmldoc1.DocumentElement.SelectSingleNode("GEN[@model='7.0']/CMU[@range='" + pSelectedCmuVersion + "']/YEAR/MONTH/MAP/MAP_VERSION[text()='" + mapVersion + "']/..");
                return result;
            }
            catch (Exception ex)
            {
                common.writeLog(common.ErrorLevel.Level1, ex.Message);
                common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
                throw;
            }
            finally
            {
                common.writeLog(common.ErrorLevel.Level3, "7G指定MAPノード取得 END");
            }
        }

        public static System.Xml.XmlNode getALLMapNode7G(System.Xml.XmlDocument mapInfoXml, string pSelectedCmuVersion, System.String mapVersion)
        {
            common.writeLog(common.ErrorLevel.Level3, "7G指定全地図MAPノード取得：" + mapVersion);

            try
            {
                System.Xml.XmlNode result = null;

                System.Xml.XmlDocument xmldoc1 = mapInfoXml;

                // Same lookup against MAP_VERSION_ALL under YEAR/MAP, with no MONTH level; the
                // first exact text match wins, and no match returns null.
                result = xmldoc1.DocumentElement.SelectSingleNode("GEN[@model='7.0']/CMU[@range='" + pSelectedCmuVersion + "']/YEAR/MAP/MAP_VERSION_ALL[text()='" + mapVersion + "']/..");
                return result;
            }
            catch (Exception ex)
            {
                common.writeLog(common.ErrorLevel.Level1, ex.Message);
                common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
                throw;
            }
            finally
            {
                common.writeLog(common.ErrorLevel.Level3, "7G指定全地図MAPノード取得 END");
            }
        }
    }
}
