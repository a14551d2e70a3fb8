/*
 * Builds empty DataTable schemas, one for chart bars and one for stock search results, for callers
 * to fill.
 */
using System;
using System.Data;

namespace HEALER
{
    /// <summary>차트/검색 DataTable 틀.</summary>
    public static class TableHelper
    {
        /// <summary>일/주/월/분봉 차트 테이블 (t8410/t8412 과 같은 열).</summary>
        public static DataTable CreateChartTable()
        {
            DataTable dt = new DataTable("chart");
            dt.Columns.Add("date", typeof(DateTime));
            // All six of these columns are double.
            foreach (string c in new[] { "open", "high", "low", "close", "jdiff_vol", "value" })
                dt.Columns.Add(c, typeof(double));
            // Apart from date, jongchk is the only long column, pricechk the only int and sign the
            // only string; every other column is double.
            dt.Columns.Add("jongchk", typeof(long));
            dt.Columns.Add("rate", typeof(double));
            dt.Columns.Add("pricechk", typeof(int));
            dt.Columns.Add("ratevalue", typeof(double));
            dt.Columns.Add("sign", typeof(string));
            foreach (string c in new[] { "sjopen", "sjhigh", "sjlow", "sjclose" })
                dt.Columns.Add(c, typeof(double));
            return dt;
        }

        /// <summary>t1857 검색 결과 테이블 — shcode, hname, gubun, price, rate.</summary>
        public static DataTable CreateSerchJongmokTable()
        {
            // Positional Rows.Add values must follow this column order: shcode, hname, gubun,
            // price, rate.
            DataTable dt = new DataTable("serchjm");
            dt.Columns.Add("shcode", typeof(string));
            dt.Columns.Add("hname", typeof(string));
            dt.Columns.Add("gubun", typeof(string));
            dt.Columns.Add("price", typeof(double));
            dt.Columns.Add("rate", typeof(double));
            return dt;
        }
    }
}
