/*
 * Counts insured people, checkup targets and checkup records that match the filter properties,
 * derives two percentages from them, and shows the figures either as an HTML page or in an Excel
 * workbook. 集計処理実行 runs every count on one open connection, each query using the WHERE text built
 * by getSQLWhere and, for the per-record counts, getSQLAppendWhere. The same condition builders
 * serve 一覧表生成条件取得, which returns the WHERE text behind one count so that a link on the HTML page
 * can list the matching records. All of this reads the instance's filter fields, so 団体 and the
 * other filters must be set before calling 集計結果取得, Excel出力 or 一覧表生成条件取得. In HTML mode the template
 * is filled by replacing placeholder tokens. In Excel mode a work-area workbook is filled and its
 * sheet is copied into a new workbook made from a second template.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using System.Data.SqlClient;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

using Styles4PS;
using Excel = Microsoft.Office.Interop.Excel;
using mm50simple;

namespace Styles4PS
{
    /// <summary>
    /// Keeps filter choices as strings in instance fields and reads them when each query is built.
    /// One instance therefore produces one consistent set of counts for one group and one set of
    /// filters, and changing a property between calls changes every later query.
    /// </summary>
    public class stl0505N
    {

        private readonly string ConnectionString = "server=localhost\\multimarker2010;uid=checkup;pwd=<password>;database=multimarker";

        /// <summary>
        /// Read as UTF-8 from the folder of the entry assembly by getTemplate. It must contain the
        /// __X__ style tokens below for the counts to appear.
        /// </summary>
        readonly string strHtmlTemplate = "mm40FRM0505.html";                       // HTMLテンプレートファイル
        /// <summary>
        /// Opened from the entry assembly's folder in Excel mode. Values are written into its first
        /// worksheet, which is then copied into a new workbook, and this workbook is closed without
        /// saving.
        /// </summary>
        private readonly string strExcelTemplate = "mm40FRM0505.xls";               // 帳票作業エリアに保存するEXCELデータ

        /// <summary>
        /// Passed to Workbooks.Add, so Excel creates a new unsaved workbook based on this file
        /// instead of opening the file itself.
        /// </summary>
        private readonly string m_OutPutFile = "様式５－５ 糖尿病等生活習慣病予防のための健診・保健指導.xlt";                                                   // 出力するエクセルファイル
        /// <summary>
        /// Copied by copyImage into the group's temp output folder, next to where the HTML is
        /// shown, before any query runs in HTML mode.
        /// </summary>
        private readonly string p_gifFile = "I-5.gif";

        /// <summary>
        /// Loop bound for the Excel cell writes; m_nDataRow and m_nDataColumn each hold this many
        /// entries and are read by the same index. The index also picks the value in the switch, so
        /// index 4 writes E into row 23, column 21, and index 5 writes dRatio into row 27, column
        /// 30. Editing a cell position means changing the same index in both arrays.
        /// </summary>
        private static int m_nDataCount = 28;
        // 挿入行
        private static int[] m_nDataRow = new int[] {
             9, 12,  9, 23, 23,  
            27, 34, 35, 35, 35, 
            57, 57, 56, 56, 56,
            56, 13, 20, 64, 91, 
            95, 92, 92, 92, 91,
            95,101,101}; 
        // 挿入列 
        private static int[] m_nDataColumn = new int[] {
            11, 16, 24, 13, 21, 
            30, 10, 17, 24, 45, 
            15, 21, 33, 40, 53, 
            60, 30, 30, 62, 11,
            11, 20, 31, 43, 53,
            53, 19, 29}; 

        /// <summary>
        /// Placeholder tokens in the HTML template. Each one is replaced with a count, an HTML
        /// fragment or a ratio in HTML mode, and setAllspace blanks any still left afterwards.
        /// __D__ receives B − E, __J__ receives E − I, __F__ receives the checkup percentage and
        /// __S__ receives the guidance completion percentage.
        /// </summary>
        readonly string itemA = "__A__";
        readonly string itemB = "__B__";
        readonly string itemC = "__C__";
        readonly string itemD = "__D__";
        readonly string itemE = "__E__";
        readonly string itemF = "__F__";
        readonly string itemI = "__I__";
        readonly string itemJ = "__J__";
        readonly string itemK = "__K__";
        readonly string itemL = "__L__";
        readonly string itemM = "__M__";
        readonly string itemN = "__N__";
        readonly string itemO = "__O__";
        readonly string itemP = "__P__";
        readonly string itemQ = "__Q__";
        readonly string itemR = "__R__";
        readonly string itemS = "__S__";
        readonly string itemT = "__T__";
        readonly string itemU = "__U__";
        readonly string itemW = "__W__";
        readonly string itemX = "__X__";
        readonly string itemY = "__Y__";
        readonly string itemZ = "__Z__";
        readonly string itemQQ = "__QQ__";
        readonly string itemRR = "__RR__";
        /// <summary>
        /// Tokens for the filter conditions shown on the page. setFilterCond replaces them after
        /// the counts are filled, on both success and failure.
        /// </summary>
        readonly string fltr年度 = "__年度__";
        readonly string fltr性別 = "__性別__";
        readonly string fltr年齢下限 = "__年齢下限__";
        readonly string fltr年齢上限 = "__年齢上限__";


        /// <summary>
        /// Group number as a string. It is parsed with Convert.ToInt32 and formatted with three
        /// digits to build table names, so "7" gives dbo.[mm40_d007_共通_v]. A non-numeric value
        /// throws FormatException before any query runs.
        /// </summary>
        private string p_str団体;
        /// <summary>
        /// Year without the "年度" suffix, set by the 年度 property. getSQLWhere adds a year condition
        /// only when it parses to a number above zero.
        /// </summary>
        private string p_str年度;
        /// <summary>
        /// Holds "すべて", "1" or "2", as set by the 健診回数 property. getSQLAppendWhere turns "1" into
        /// an equality and "2" into a "2 or more" condition.
        /// </summary>
        private string p_str健診回数;
        /// <summary>
        /// getSQLWhere understands "すべて" (no condition), "男" (code 1) and "女" (code 2).
        /// </summary>
        private string p_str性別;
        /// <summary>
        /// Age bounds kept as strings. They are checked numerically but inserted into the SQL as
        /// the original text.
        /// </summary>
        private string p_str年齢上限;
        private string p_str年齢下限;
        /// <summary>
        /// For each classification: null or empty matches rows whose column is empty or NULL, "すべて"
        /// adds no condition, and any other value must match exactly.
        /// </summary>
        private string p_str分類１;
        private string p_str分類２;
        private string p_str分類３;

        /// <summary>
        /// Used after Excel is made visible to find its main window from the window class "XLMAIN"
        /// and the caption Excel reports.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "FindWindow")]
        public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        /// <summary>
        /// Brings the Excel window found through FindWindow to the front, so the finished workbook
        /// appears above this application.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);


        /// <summary>
        /// Maps a column letter to its display label. It is filled in the constructor and read by
        /// フィールド説明取得 with the letter taken from a link name.
        /// </summary>
        private Dictionary<string, string> field説明 = null;
        /// <summary>
        /// Labels registered in field説明 under the letter before the first bracket. Only the fifteen
        /// letters listed here have a label.
        /// </summary>
        readonly string p_説明_E = "E（健診受診者数）";
        readonly string p_説明_I = "I（生活習慣病　治療中）";
        readonly string p_説明_J = "J（治療なし）";
        readonly string p_説明_K = "K（生活習慣病のコントロール　良）";
        readonly string p_説明_L = "L（生活習慣病のコントロール　不良）";
        readonly string p_説明_M = "M（受診必要）";
        readonly string p_説明_N = "N（受診不必要）";
        readonly string p_説明_O = "O（動機づけ支援）";
        readonly string p_説明_P = "P（積極的支援）";
        readonly string p_説明_Q = "Q（メタボ該当者）";
        readonly string p_説明_R = "R（メタボ予備群）";
        readonly string p_説明_W = "W（個別に働きかけを行った人の数）";
        readonly string p_説明_X = "X（実施者数）";
        readonly string p_説明_Y = "Y（動機づけ支援実施者数";
        readonly string p_説明_Z = "Z（積極的支援実施者数）";


        /// <summary>
        /// 団体を取得または設定します
        /// </summary>
        public string 団体
        {
            get { return p_str団体; }
            set { p_str団体 = value; }
        }

        /// <summary>
        /// 年度を取得または設定します
        /// </summary>
        public string 年度
        {
            // Strips the "年度" suffix, so "30年度" is stored as "30". A null value throws
            // NullReferenceException from Replace.
            get { return p_str年度; }
            set
            {
                p_str年度 = value.Replace("年度", "");
            }
        }


        public string 健診回数
        {
            get
            {
                return p_str健診回数;
            }
            set
            {
                // Maps the display choices to the stored codes. Any other string leaves the
                // previous value unchanged, and null throws NullReferenceException from Equals.
                if (value.Equals("すべて"))
                {
                    p_str健診回数 = value;
                }
                else if (value.Equals("1回目の健診"))
                {
                    p_str健診回数 = "1";
                }
                else if (value.Equals("2回目以降"))
                {
                    p_str健診回数 = "2";
                }

            }
        }

        public string 性別
        {
            get { return p_str性別; }
            set { p_str性別 = value; }
        }


        public string 年齢上限
        {
            get { return p_str年齢上限; }
            set { p_str年齢上限 = value; }

        }

        public string 年齢下限
        {
            get { return p_str年齢下限; }
            set { p_str年齢下限 = value; }
        }

        public string 分類１
        {
            get { return p_str分類１; }
            set { p_str分類１ = value; }
        }

        public string 分類２
        {
            get { return p_str分類２; }
            set { p_str分類２ = value; }
        }

        public string 分類３
        {
            get { return p_str分類３; }
            set { p_str分類３ = value; }
        }

        /// <summary>
        /// サポートスタイルの名前を取得します
        /// </summary>
        public string 名前
        {
            // Read-only descriptive properties, each backed by a constant field declared further
            // down.
            get { return p_str名前; }
        }

        /// <summary>
        /// サポートスタイルの種別を取得します
        /// </summary>
        public string 種別
        {
            get { return p_str種別; }
        }

        /// <summary>
        /// サポートスタイルの説明文を取得します
        /// </summary>
        public string 説明
        {
            get { return p_str説明; }
        }

        /// <summary>
        /// サポートスタイルのサポートが有料かどうかを取得します
        /// </summary>
        public bool 有償サポート
        {
            get { return p_bl有償サポート; }
        }

        /// <summary>
        /// Constant metadata. p_str説明 also begins the title written into the Excel sheet.
        /// </summary>
        readonly string p_str名前 = "様式5-5";
        readonly string p_str種別 = "集計表";
        readonly string p_str説明 = "様式５－５ 糖尿病等生活習慣病予防のための健診・保健指導";

        readonly bool p_bl有償サポート = false;

        /// <summary>
        /// Registers one label per letter. Dictionary.Add throws on a duplicate key, so each letter
        /// may be added only once. Letters without an entry, such as C or D, make フィールド説明取得 throw
        /// KeyNotFoundException.
        /// </summary>
        public stl0505N()
        {
            field説明 = new Dictionary<string, string>();
            field説明.Add("E", p_説明_E);
            field説明.Add("I", p_説明_I);
            field説明.Add("J", p_説明_J);
            field説明.Add("K", p_説明_K);
            field説明.Add("L", p_説明_L);
            field説明.Add("M", p_説明_M);
            field説明.Add("N", p_説明_N);
            field説明.Add("O", p_説明_O);
            field説明.Add("P", p_説明_P);
            field説明.Add("Q", p_説明_Q);
            field説明.Add("R", p_説明_R);
            field説明.Add("W", p_説明_W);
            field説明.Add("X", p_説明_X);
            field説明.Add("Y", p_説明_Y);
            field説明.Add("Z", p_説明_Z);
        }

        /// <summary>
        /// 集計結果を取得が呼びだすメソッド
        /// </summary>
        /// <returns></returns>
        public string 集計結果取得()
        {
            // Mode 1 returns the filled HTML page. An empty string means the template was empty or
            // the image copy failed.
            return 集計処理実行(1);
        }


        /// <summary>
        /// EXCEL出力が呼びだすメソッド
        /// </summary>
        /// <returns></returns>
        public void Excel出力()
        {
            // Mode 2 opens the results in Excel. The returned string is discarded because it stays
            // empty in this mode.
            集計処理実行(2);
        }

        /// <summary>
        /// 様式５－５集計処理
        /// </summary>
        /// <returns></returns>
        public string 集計処理実行(int type)
        {
            // 集計値
            int A = 0;  // A：資格確認対象者数

            // Every total below starts at zero, so a query that returns no row or a NULL leaves
            // its total at 0. A and B are SUMs over the insured-person table. C, T, U, QQ and RR
            // are SUMs over the checkup table. E through Z are COUNTs of checkup record numbers in
            // the 共通_v view with both condition builders applied.
            int B = 0;  // 健診対象者
            int C = 0;  // 他の健診 を受けたものは受診券を使用できない 結果を取り寄せる
            int E = 0;  // E：健診受診者数
            int I = 0;  // I：生活習慣病　治療中
            // Set only after the queries, as B − E with a floor of zero, so it never becomes
            // negative when more records are counted than targets.
            int D;      // D：健診未受診者数
            int noTreatment = 0;  // J：治療なし
            int K = 0;  // K：生活習慣病のコントロール　良
            int L = 0;  // L：生活習慣病のコントロール　不良
            int M = 0;  // M：受診必要
            int N = 0;  // N：受診不必要
            int O = 0;  // O：動機づけ支援
            int P = 0;  // P：積極的支援
            int Q = 0;  // Q：メタボ該当者
            int R = 0;  // R：メタボ予備群
            int T = 0;  // 次年度受診数
            int U = 0;  // 次年度未受診数
            int W = 0;  // W：個別に働きかけを行った人の数
            int X = 0;  // X：実施者数
            int Y = 0;  // Y：動機づけ支援実施者数
            int Z = 0;  // Z：積極的支援実施者数
            int QQ = 0;
            int RR = 0;

            // Percentage of checkup targets counted as examined, rounded to one decimal place by
            // ToHalfAdjust. With E = 2 and B = 3 it is 66.666… and becomes 66.7. It stays 0 when B
            // is 0.
            double dRatio = 0;          // E / B
            // Percentage of O + P whose guidance was evaluated. With Y = 3, Z = 2, O = 10 and P =
            // 5, 5/15 × 100 = 33.333… becomes 33.3. It stays 0 when O + P is 0.
            double hRatio = 0;          // (Y + Z) / (O + P)

            // 文字列位置置き換え用テンプレート
            string strReturnHtml = "";

            // HTML mode loads the template and copies the image before any aggregation query runs.
            // If either step fails, the method returns "" without running the counts. A missing
            // template file makes StreamReader throw FileNotFoundException to the caller.
            if (type == 1)
            {
                strReturnHtml = getTemplate();
                if (string.IsNullOrEmpty(strReturnHtml))
                {
                    return "";
                }
                if (!copyImage())
                {
                    return "";
                }
            }

            // ＳＱＬ文字列
            string strSQL = "";

            // ＳＱＬ文字列
            StringBuilder sb = null;

            // ＳＱＬ接続
            SqlConnection con = null;

            // SQLDataReader
            SqlDataReader rec = null;

            // Only SqlException is caught and wrapped. Any other exception, such as a
            // FormatException from a non-numeric filter, reaches the caller after the finally
            // block has run.
            try
            {

                // One connection serves all the queries. Each reader is closed before the next
                // command runs, because a SqlConnection without multiple active result sets allows
                // only one open reader at a time.
                con = getConnection();

                // テーブル名
                string strTable = "dbo.[mm40_d" + string.Format("{0:000}", System.Convert.ToInt32(p_str団体))
                   + "_共通_v]";

                // 必要なSQLワード
                sb = new StringBuilder();
                // Totals of insured people (A) and checkup targets (B) from the insured-person
                // table. Only getSQLWhere is applied, so the checkup-count and classification
                // filters do not narrow these two sums.
                sb.Append("    SELECT");
                sb.Append("        SUM([被保険者数]) AS A");
                sb.Append(",");
                sb.Append("        SUM([健診対象者数]) AS B");
                sb.Append("    FROM");
                sb.Append("        dbo.[mm40_d" + string.Format("{0:000}", System.Convert.ToInt32(p_str団体)) + "_団体被保険者データ]");
                // A table name other than the view makes getSQLWhere filter on [性別] and [年齢]
                // instead of the view's 個人_ columns.
                sb.Append(getSQLWhere("dbo.[mm40_d" + string.Format("{0:000}", System.Convert.ToInt32(p_str団体)) + "_団体被保険者データ]"));
                strSQL = sb.ToString();

                SqlCommand SqlComand = new SqlCommand(strSQL, con);
                rec = SqlComand.ExecuteReader();
                // A SUM over no matching rows still returns one row holding NULL, and getDBInt
                // turns that NULL into 0.
                if (rec.Read())
                {
                    A = getDBInt(rec, "A");
                    B = getDBInt(rec, "B");
                }
                rec.Close();


                // 必要なSQLワード
                sb = new StringBuilder();
                // Reads C, T, U, QQ and RR as sums over the checkup table, again filtered only by
                // year, sex and age.
                sb.Append("    SELECT");
                sb.Append("        SUM([他の健診等の結果提出者数]) AS C");
                sb.Append(",");
                sb.Append("        SUM([次年度受診数]) AS T");
                sb.Append(",");
                sb.Append("        SUM([次年度未受診数]) AS U");
                sb.Append(",");
                sb.Append("        SUM([次年度メタボ該当者数]) AS QQ");
                sb.Append(",");
                sb.Append("        SUM([次年度メタボ予備群数]) AS RR");
                sb.Append("    FROM");
                sb.Append("        dbo.[mm40_d" + string.Format("{0:000}", System.Convert.ToInt32(p_str団体)) + "_団体健診データ]");
                sb.Append(getSQLWhere("dbo.[mm40_d" + string.Format("{0:000}", System.Convert.ToInt32(p_str団体)) + "_団体健診データ]"));
                strSQL = sb.ToString();

                SqlComand = new SqlCommand(strSQL, con);
                rec = SqlComand.ExecuteReader();
                if (rec.Read())
                {
                    C = getDBInt(rec, "C");
                    T = getDBInt(rec, "T");
                    U = getDBInt(rec, "U");
                    QQ = getDBInt(rec, "QQ");
                    RR = getDBInt(rec, "RR");
                }
                rec.Close();



                // 必要なSQLワード
                sb = new StringBuilder();
                // E counts checkup records in the view that pass every filter. This is the base
                // count that the narrower counts below add conditions to.
                sb.Append("    SELECT");
                sb.Append("        COUNT(" + strTable + ".[健診_健診データ番号]) AS E");
                sb.Append("    FROM");
                sb.Append("        " + strTable);
                sb.Append(getSQLWhere(strTable));
                // The appended text begins with AND, so it extends the WHERE clause returned by
                // getSQLWhere on the previous line. Both calls must stay in this order.
                sb.Append(getSQLAppendWhere(strTable));
                strSQL = sb.ToString();

                SqlComand = new SqlCommand(strSQL, con);
                rec = SqlComand.ExecuteReader();
                if (rec.Read())
                {
                    E = getDBInt(rec, "E");
                }
                rec.Close();
                // getOutPut turns a count into the HTML fragment used for its placeholder. The
                // fragment is built in both modes but used only in HTML mode.
                string outE = getOutPut("E", E);


                // Floors the difference at zero, so B = 100 and E = 120 gives D = 0.
                D = B - E;
                if (D < 0)
                {
                    D = 0;
                }

                // 必要なSQLワード
                sb = new StringBuilder();
                sb.Append("    SELECT");
                sb.Append("        COUNT(" + strTable + ".[健診_健診データ番号]) AS I");
                sb.Append("    FROM");
                sb.Append("        " + strTable);
                sb.Append(getSQLWhere(strTable));
                sb.Append(getSQLAppendWhere(strTable));
                sb.Append("    AND");
                sb.Append("        [階層化_ステップ４_治療中] = 1");
                strSQL = sb.ToString();

                SqlComand = new SqlCommand(strSQL, con);
                rec = SqlComand.ExecuteReader();
                if (rec.Read())
                {
                    I = getDBInt(rec, "I");
                }
                rec.Close();
                string outI = getOutPut("I", I);


                // Records counted in E but not in I. It is floored at zero again after all the
                // queries.
                noTreatment = E - I;

                // 必要なSQLワード
                sb = new StringBuilder();
                sb.Append("    SELECT");
                sb.Append("        COUNT(" + strTable + ".[健診_健診データ番号]) AS K");
                sb.Append("    FROM");
                sb.Append("        " + strTable);
                sb.Append(getSQLWhere(strTable));
                sb.Append(getSQLAppendWhere(strTable));
                sb.Append("    AND");
                // K and L both take records with 治療中 of 1 or more and split them on 受診勧奨: K where
                // it is 0, L where it is 1 or more.
                sb.Append("        [階層化_ステップ４_治療中] >= 1");
                sb.Append("    AND");
                sb.Append("        [階層化_受診勧奨] = 0");
                strSQL = sb.ToString();

                SqlComand = new SqlCommand(strSQL, con);
                rec = SqlComand.ExecuteReader();
                if (rec.Read())
                {
                    K = getDBInt(rec, "K");
                }
                rec.Close();
                string outK = getOutPut("K", K);


                // 必要なSQLワード
                sb = new StringBuilder();
                sb.Append("    SELECT");
                sb.Append("        COUNT(" + strTable + ".[健診_健診データ番号]) AS L");
                sb.Append("    FROM");
                sb.Append("        " + strTable);
                sb.Append(getSQLWhere(strTable));
                sb.Append(getSQLAppendWhere(strTable));
                sb.Append("    AND");
                sb.Append("        [階層化_ステップ４_治療中] >= 1");
                sb.Append("    AND");
                sb.Append("        [階層化_受診勧奨] >= 1");
                strSQL = sb.ToString();

                SqlComand = new SqlCommand(strSQL, con);
                rec = SqlComand.ExecuteReader();
                if (rec.Read())
                {
                    L = getDBInt(rec, "L");
                }
                rec.Close();
                string outL = getOutPut("L", L);


                // 必要なSQLワード
                sb = new StringBuilder();
                sb.Append("    SELECT");
                sb.Append("        COUNT(" + strTable + ".[健診_健診データ番号]) AS M");
                sb.Append("    FROM");
                sb.Append("        " + strTable);
                sb.Append(getSQLWhere(strTable));
                sb.Append(getSQLAppendWhere(strTable));
                sb.Append("    AND");
                // M and N both take untreated records at step4 level 3 and split them on 受診勧奨: M
                // where it is above 0, N where it is 0.
                sb.Append("        [階層化_ステップ４_治療中] = 0");
                sb.Append("    AND");
                sb.Append("        [階層化_ステップ４] = 3");
                sb.Append("    AND");
                sb.Append("        [階層化_受診勧奨] > 0");
                strSQL = sb.ToString();

                SqlComand = new SqlCommand(strSQL, con);
                rec = SqlComand.ExecuteReader();
                if (rec.Read())
                {
                    M = getDBInt(rec, "M");
                }
                rec.Close();
                string outM = getOutPut("M", M);


                // 必要なSQLワード
                sb = new StringBuilder();
                sb.Append("    SELECT");
                sb.Append("        COUNT(" + strTable + ".[健診_健診データ番号]) AS N");
                sb.Append("    FROM");
                sb.Append("        " + strTable);
                sb.Append(getSQLWhere(strTable));
                sb.Append(getSQLAppendWhere(strTable));
                sb.Append("    AND");
                sb.Append("        [階層化_ステップ４_治療中] = 0");
                sb.Append("    AND");
                sb.Append("        [階層化_ステップ４] = 3");
                sb.Append("    AND");
                sb.Append("        [階層化_受診勧奨] = 0");
                strSQL = sb.ToString();

                SqlComand = new SqlCommand(strSQL, con);
                rec = SqlComand.ExecuteReader();
                if (rec.Read())
                {
                    N = getDBInt(rec, "N");
                }
                rec.Close();
                string outN = getOutPut("N", N);


                // 必要なSQLワード
                sb = new StringBuilder();
                sb.Append("    SELECT");
                sb.Append("        COUNT(" + strTable + ".[健診_健診データ番号]) AS O");
                sb.Append("    FROM");
                sb.Append("        " + strTable);
                sb.Append(getSQLWhere(strTable));
                sb.Append(getSQLAppendWhere(strTable));
                sb.Append("    AND");
                // O counts records at step4 level 2, and P (next query) counts level 1. Together
                // they form the divisor of hRatio.
                sb.Append("        [階層化_ステップ４] = 2");
                strSQL = sb.ToString();

                SqlComand = new SqlCommand(strSQL, con);
                rec = SqlComand.ExecuteReader();
                if (rec.Read())
                {
                    O = getDBInt(rec, "O");
                }
                rec.Close();
                string outO = getOutPut("O", O);


                // 必要なSQLワード
                sb = new StringBuilder();
                sb.Append("    SELECT");
                sb.Append("        COUNT(" + strTable + ".[健診_健診データ番号]) AS P");
                sb.Append("    FROM");
                sb.Append("        " + strTable);
                sb.Append(getSQLWhere(strTable));
                sb.Append(getSQLAppendWhere(strTable));
                sb.Append("    AND");
                sb.Append("        [階層化_ステップ４] = 1");
                strSQL = sb.ToString();

                SqlComand = new SqlCommand(strSQL, con);
                rec = SqlComand.ExecuteReader();
                if (rec.Read())
                {
                    P = getDBInt(rec, "P");
                }
                rec.Close();
                string outP = getOutPut("P", P);



                // 必要なSQLワード
                sb = new StringBuilder();
                sb.Append("    SELECT");
                sb.Append("        COUNT(" + strTable + ".[健診_健診データ番号]) AS Q");
                sb.Append("    FROM");
                sb.Append("        " + strTable);
                sb.Append(getSQLWhere(strTable));
                sb.Append(getSQLAppendWhere(strTable));
                sb.Append("    AND");
                // Q counts records with メタボ_判定 1, and R (next query) counts those with 2.
                sb.Append("        [メタボ_判定] = 1");
                strSQL = sb.ToString();

                SqlComand = new SqlCommand(strSQL, con);
                rec = SqlComand.ExecuteReader();
                if (rec.Read())
                {
                    Q = getDBInt(rec, "Q");
                }
                rec.Close();
                string outQ = getOutPut("Q", Q);



                // 必要なSQLワード
                sb = new StringBuilder();
                sb.Append("    SELECT");
                sb.Append("        COUNT(" + strTable + ".[健診_健診データ番号]) AS R");
                sb.Append("    FROM");
                sb.Append("        " + strTable);
                sb.Append(getSQLWhere(strTable));
                sb.Append(getSQLAppendWhere(strTable));
                sb.Append("    AND");
                sb.Append("        [メタボ_判定] = 2");
                strSQL = sb.ToString();

                SqlComand = new SqlCommand(strSQL, con);
                rec = SqlComand.ExecuteReader();
                if (rec.Read())
                {
                    R = getDBInt(rec, "R");
                }
                rec.Close();
                string outR = getOutPut("R", R);



                // 必要なSQLワード
                sb = new StringBuilder();
                sb.Append("    SELECT");
                sb.Append("        COUNT(" + strTable + ".[健診_健診データ番号]) AS W");
                sb.Append("    FROM");
                sb.Append("        " + strTable);
                sb.Append(getSQLWhere(strTable));
                sb.Append(getSQLAppendWhere(strTable));
                sb.Append("    AND");
                // W and X use the same guidance conditions (target flag 1, a first-session date,
                // support level 3, point code 2) and differ only in 受診勧奨: above 0 for W, 0 for X.
                sb.Append("        [階層化_受診勧奨] > 0");
                sb.Append("    AND");
                sb.Append("        [階層化_ステップ４_治療中] = 0");
                sb.Append("    AND");
                sb.Append("        [保健指導_対象者] = 1");
                sb.Append("    AND");
                sb.Append("        [保健指導_初回_実施日] IS NOT NULL");
                sb.Append("    AND");
                sb.Append("        [保健指導_支援レベル] = 3");
                sb.Append("    AND");
                sb.Append("        [保健指導_実施時点コード] = 2");
                strSQL = sb.ToString();

                SqlComand = new SqlCommand(strSQL, con);
                rec = SqlComand.ExecuteReader();
                if (rec.Read())
                {
                    W = getDBInt(rec, "W");
                }
                rec.Close();
                string outW = getOutPut("W", W);


                // 必要なSQLワード
                sb = new StringBuilder();
                sb.Append("    SELECT");
                sb.Append("        COUNT(" + strTable + ".[健診_健診データ番号]) AS X");
                sb.Append("    FROM");
                sb.Append("        " + strTable);
                sb.Append(getSQLWhere(strTable));
                sb.Append(getSQLAppendWhere(strTable));
                sb.Append("    AND");
                sb.Append("        [階層化_受診勧奨] = 0");
                sb.Append("    AND");
                sb.Append("        [階層化_ステップ４_治療中] = 0");
                sb.Append("    AND");
                sb.Append("        [保健指導_対象者] = 1");
                sb.Append("    AND");
                sb.Append("        [保健指導_初回_実施日] IS NOT NULL");
                sb.Append("    AND");
                sb.Append("        [保健指導_支援レベル] = 3");
                sb.Append("    AND");
                sb.Append("        [保健指導_実施時点コード] = 2");
                strSQL = sb.ToString();

                SqlComand = new SqlCommand(strSQL, con);
                rec = SqlComand.ExecuteReader();
                if (rec.Read())
                {
                    X = getDBInt(rec, "X");
                }
                rec.Close();
                string outX = getOutPut("X", X);





                // 必要なSQLワード
                sb = new StringBuilder();
                sb.Append("    SELECT");
                sb.Append("        COUNT(" + strTable + ".[健診_健診データ番号]) AS Y");
                sb.Append("    FROM");
                sb.Append("        " + strTable);
                sb.Append(getSQLWhere(strTable));
                sb.Append(getSQLAppendWhere(strTable));
                sb.Append("    AND");
                // Y and Z require a guidance target with both a first-session date and an
                // evaluation date. They split by step4 level 2 (Y) and 1 (Z), matching O and P, so
                // Y + Z over O + P gives hRatio.
                sb.Append("        [保健指導_対象者] = 1");
                sb.Append("    AND");
                sb.Append("        [保健指導_初回_実施日] IS NOT NULL");
                sb.Append("    AND");
                sb.Append("        [階層化_ステップ４] = 2");
                sb.Append("    AND");
                sb.Append("        [保健指導_実施時点コード] = 2");
                sb.Append("    AND");
                sb.Append("        [保健指導_評価_実施日] IS NOT NULL");
                strSQL = sb.ToString();

                SqlComand = new SqlCommand(strSQL, con);
                rec = SqlComand.ExecuteReader();
                if (rec.Read())
                {
                    Y = getDBInt(rec, "Y");
                }
                rec.Close();
                string outY = getOutPut("Y", Y);


                // 必要なSQLワード
                sb = new StringBuilder();
                sb.Append("    SELECT");
                sb.Append("        COUNT(" + strTable + ".[健診_健診データ番号]) AS Z");
                sb.Append("    FROM");
                sb.Append("        " + strTable);
                sb.Append(getSQLWhere(strTable));
                sb.Append(getSQLAppendWhere(strTable));
                sb.Append("    AND");
                sb.Append("        [保健指導_対象者] = 1");
                sb.Append("    AND");
                sb.Append("        [保健指導_初回_実施日] IS NOT NULL");
                sb.Append("    AND");
                sb.Append("        [階層化_ステップ４] = 1");
                sb.Append("    AND");
                sb.Append("        [保健指導_実施時点コード] = 2");
                sb.Append("    AND");
                sb.Append("        [保健指導_評価_実施日] IS NOT NULL");
                strSQL = sb.ToString();

                SqlComand = new SqlCommand(strSQL, con);
                rec = SqlComand.ExecuteReader();
                if (rec.Read())
                {
                    Z = getDBInt(rec, "Z");
                }
                rec.Close();
                string outZ = getOutPut("Z", Z);


                D = B - E;
                if (D < 0)
                {
                    D = 0;
                }

                // Guards the division. Without it, B = 0 would produce NaN or infinity in the page
                // and the sheet.
                if (B != 0)
                {
                    dRatio = ((double)E / (double)B) * 100;
                    dRatio = ToHalfAdjust(dRatio, 1);
                }


                noTreatment = E - I;
                if (noTreatment < 0)
                {
                    noTreatment = 0;
                }


                // Guards the division when there are no level 1 or level 2 records, leaving hRatio
                // at 0.
                if ((O + P) != 0)
                {
                    hRatio = ((double)(Y + Z) / (double)(O + P)) * 100;
                    hRatio = ToHalfAdjust(hRatio, 1);
                }


                // Plain totals (A, B, C, D, J, T, U, QQ, RR) replace their tokens as bare numbers.
                // E through Z get the link or read-only text box from getOutPut, and the ratios
                // use double.ToString, which formats with the current culture.
                if (type == 1)
                {

                    strReturnHtml = strReturnHtml.Replace(itemA, A.ToString());
                    strReturnHtml = strReturnHtml.Replace(itemB, B.ToString());
                    strReturnHtml = strReturnHtml.Replace(itemC, C.ToString());
                    strReturnHtml = strReturnHtml.Replace(itemT, T.ToString());
                    strReturnHtml = strReturnHtml.Replace(itemU, U.ToString());
                    strReturnHtml = strReturnHtml.Replace(itemQQ, QQ.ToString());
                    strReturnHtml = strReturnHtml.Replace(itemRR, RR.ToString());

                    strReturnHtml = strReturnHtml.Replace(itemE, outE);
                    strReturnHtml = strReturnHtml.Replace(itemD, D.ToString());

                    strReturnHtml = strReturnHtml.Replace(itemI, outI);
                    strReturnHtml = strReturnHtml.Replace(itemJ, noTreatment.ToString());
                    strReturnHtml = strReturnHtml.Replace(itemK, outK);
                    strReturnHtml = strReturnHtml.Replace(itemL, outL);

                    strReturnHtml = strReturnHtml.Replace(itemM, outM);
                    strReturnHtml = strReturnHtml.Replace(itemN, outN);
                    strReturnHtml = strReturnHtml.Replace(itemO, outO);
                    strReturnHtml = strReturnHtml.Replace(itemP, outP);
                    strReturnHtml = strReturnHtml.Replace(itemQ, outQ);
                    strReturnHtml = strReturnHtml.Replace(itemR, outR);

                    strReturnHtml = strReturnHtml.Replace(itemW, outW);
                    strReturnHtml = strReturnHtml.Replace(itemX, outX);
                    strReturnHtml = strReturnHtml.Replace(itemY, outY);
                    strReturnHtml = strReturnHtml.Replace(itemZ, outZ);

                    strReturnHtml = strReturnHtml.Replace(itemF, dRatio.ToString());
                    strReturnHtml = strReturnHtml.Replace(itemS, hRatio.ToString());


                }
                else
                {
                    // Excel mode: the work-area workbook is expected beside the entry assembly's
                    // executable.
                    Assembly assembly = Assembly.GetEntryAssembly();
                    string path = assembly.Location;
                    string folder = Path.GetDirectoryName(path);
                    string strPath = folder + "\\" + strExcelTemplate;
                    Excel.Application objExcel = null;
                    // Saves the current cursor so the inner finally can restore it. The outer
                    // finally later sets the default cursor in both modes.
                    Cursor Cursor_Current = Cursor.Current;
                    
                    try
                    {
                        // Creates the COM server for the given class ID and casts it to
                        // Excel.Application, so Excel must be installed and registered. The
                        // instance stays hidden while the cells are filled.
                        objExcel = (Excel.Application)Activator.CreateInstance(Marshal.GetTypeFromCLSID(new Guid("00024500-0000-0000-C000-000000000046")));
                        objExcel.DisplayAlerts = true;
                        objExcel.Visible = false;
                        Excel.Workbooks objBooks = objExcel.Workbooks;
                        // Opens the work-area workbook, passing Type.Missing for every optional
                        // Open parameter.
                        Excel.Workbook objBook = objBooks.Open(strPath, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                        // Each nested try/finally releases one COM wrapper in reverse order of
                        // acquisition, so no runtime wrapper keeps Excel referenced if a later
                        // step throws.
                        try
                        {
                            try
                            {
                                Excel.Sheets objSheets = objBook.Worksheets;
                                try
                                {
                                    Excel.Worksheet objSheet = (Excel.Worksheet)objSheets[1];
                                    try
                                    {
                                        Excel.Range workSheetCell = objSheet.Cells;
                                        try
                                        {
                                            Excel.Range objCell = null;

                                            // タイトル付加
                                            objCell = (Excel.Range)workSheetCell[2, 4];
                                            // Builds the title for cell (2, 4). With year "30",
                                            // sex "男" and ages 40 and 74 it reads "様式５－５
                                            // 糖尿病等生活習慣病予防のための健診・保健指導(30年度)(男性)(年齢：40～74)".
                                            try
                                            {
                                                StringBuilder sb0 = new StringBuilder();
                                                sb0.Append(p_str説明);
                                                sb0.Append("(");
                                                sb0.Append(p_str年度);
                                                sb0.Append("年度)(");
                                                // "すべて" is shown as "両方"; any other value gets "性"
                                                // appended, so "女" becomes "女性".
                                                if (String.Equals(p_str性別, "すべて"))
                                                {
                                                    sb0.Append("両方");
                                                }
                                                else
                                                {
                                                    sb0.Append(p_str性別 + "性");
                                                }
                                                sb0.Append(")(年齢：");
                                                sb0.Append(p_str年齢下限);
                                                sb0.Append("～");
                                                sb0.Append(p_str年齢上限);
                                                sb0.Append(")");
                                                objCell.Value2 = sb0.ToString();
                                            }
                                            finally
                                            {
                                                releaseCOM(objCell);
                                            }


                                            // データを挿入する
                                            for (int i = 0; i < m_nDataCount; i++)
                                            {
                                                // Picks the cell from the paired row and column
                                                // arrays at index i. Values are written as strings
                                                // through Value2, and every listed cell is
                                                // right-aligned afterwards.
                                                objCell = (Excel.Range)workSheetCell[m_nDataRow[i], m_nDataColumn[i]];
                                                try
                                                {
                                                    switch (i)
                                                    {
                                                        case 00: objCell.Value2 = A.ToString(); break;
                                                        case 01: objCell.Value2 = B.ToString(); break;
                                                        case 02: objCell.Value2 = C.ToString(); break;
                                                        case 03: objCell.Value2 = D.ToString(); break;
                                                        case 04: objCell.Value2 = E.ToString(); break;
                                                        case 05: objCell.Value2 = dRatio.ToString(); break;
                                                        case 08: objCell.Value2 = I.ToString(); break;
                                                        case 09: objCell.Value2 = noTreatment.ToString(); break;
                                                        case 10: objCell.Value2 = K.ToString(); break;
                                                        case 11: objCell.Value2 = L.ToString(); break;
                                                        case 12: objCell.Value2 = M.ToString(); break;
                                                        case 13: objCell.Value2 = N.ToString(); break;
                                                        case 14: objCell.Value2 = O.ToString(); break;
                                                        case 15: objCell.Value2 = P.ToString(); break;
                                                        case 16: objCell.Value2 = Q.ToString(); break;
                                                        case 17: objCell.Value2 = R.ToString(); break;
                                                        case 18: objCell.Value2 = hRatio.ToString(); break;
                                                        case 19: objCell.Value2 = T.ToString(); break;
                                                        case 20: objCell.Value2 = U.ToString(); break;
                                                        case 22: objCell.Value2 = W.ToString(); break;
                                                        case 23: objCell.Value2 = X.ToString(); break;
                                                        case 24: objCell.Value2 = Y.ToString(); break;
                                                        case 25: objCell.Value2 = Z.ToString(); break;
                                                        case 26: objCell.Value2 = QQ.ToString(); break;
                                                        case 27: objCell.Value2 = RR.ToString(); break;
                                                    }
                                                    objCell.HorizontalAlignment = Excel.XlHAlign.xlHAlignRight;
                                                }
                                                finally
                                                {
                                                    // Releases the cell wrapper on every iteration, so
                                                    // each Cells[] call frees its own COM reference
                                                    // before the next one is taken.
                                                    releaseCOM(objCell);
                                                }
                                            }

                                            try
                                            {
                                                // Template for the final workbook, taken from the
                                                // same folder as the executable.
                                                string path_平成24年4月様式 = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "\\" + m_OutPutFile;
                                                // Add with a template path creates a new workbook
                                                // based on that file and leaves the template file
                                                // itself untouched.
                                                Excel.Workbook objBook_平成24年4月 = objExcel.Workbooks.Add(path_平成24年4月様式);

                                                try
                                                {
                                                    Excel.Sheets objSheets3 = objBook_平成24年4月.Worksheets;
                                                    try
                                                    {
                                                        Excel.Worksheet objSheet3 = (Excel.Worksheet)objSheets3[1];
                                                        // Copies the filled sheet after the last sheet of
                                                        // the new workbook. Type.Missing as the first
                                                        // argument selects the "after" position.
                                                        objSheet.Copy(Type.Missing, objBook_平成24年4月.Worksheets[objBook_平成24年4月.Worksheets.Count]);
                                                        // Removes sheets still carrying default names. The
                                                        // loop walks from the last index down, so deleting
                                                        // one sheet does not shift the indexes still to be
                                                        // checked. The sheet at position 3 is deleted only
                                                        // when it is named "Sheet3". Alerts are switched off
                                                        // around Delete so Excel does not ask for
                                                        // confirmation.
                                                        if (objBook_平成24年4月.Worksheets.Count > 1)
                                                        {
                                                            for (int i = objBook_平成24年4月.Worksheets.Count; i > 0; i--)
                                                            {
                                                                Excel.Worksheet wkSheet = (Excel.Worksheet)objSheets3[i];
                                                                try
                                                                {
                                                                    if (wkSheet.Name.Equals("Sheet" + i.ToString()))
                                                                    {
                                                                        objExcel.DisplayAlerts = false;
                                                                        wkSheet.Delete();
                                                                        objExcel.DisplayAlerts = true;
                                                                    }
                                                                }
                                                                finally
                                                                {
                                                                    releaseCOM(wkSheet);
                                                                }
                                                            }
                                                        }
                                                        ((Excel._Workbook)objBooks[1]).Close(false, false, Type.Missing);
                                                        // By this point the work-area workbook, first in the
                                                        // collection, has been closed without saving, so
                                                        // only the new workbook stays open. Excel is shown
                                                        // only after all edits, and the application keeps
                                                        // running for the user after this method returns.
                                                        objExcel.Visible = true;
                                                        // The caption and the class name "XLMAIN" identify
                                                        // Excel's main window for SetForegroundWindow.
                                                        string caption = objExcel.Caption;
                                                        IntPtr _hdl = FindWindow("XLMAIN", caption);
                                                        SetForegroundWindow(_hdl);
                                                    }
                                                    finally
                                                    {
                                                        releaseCOM(objSheets3);
                                                    }
                                                }
                                                finally
                                                {
                                                    releaseCOM(objBook_平成24年4月);
                                                }
                                            }
                                            finally
                                            {
                                            }
                                        }
                                        finally
                                        {
                                            releaseCOM(workSheetCell);
                                        }
                                    }
                                    finally
                                    {
                                        releaseCOM(objSheet);
                                    }
                                }
                                finally
                                {
                                    releaseCOM(objSheets);
                                }
                            }
                            finally
                            {
                                releaseCOM(objBook);
                            }
                        }
                        finally
                        {
                            releaseCOM(objBooks);
                        }
                    }
                    finally
                    {
                        // Restores the cursor captured before Excel started, whether or not the
                        // Excel steps succeeded.
                        Cursor.Current = Cursor_Current;
                    }
                }
            }
            catch (SqlException e)
            {
                // Wraps any database error in a general Exception with a fixed message and keeps
                // the SqlException as InnerException.
                throw new Exception("様式処理実行時にエラーが発生しました。", e);
            }
            finally
            {
                // Runs on success and on failure. Remaining tokens are blanked, then the filter
                // tokens are filled. In Excel mode the string is empty, so both calls return it
                // unchanged.
                strReturnHtml = setAllspace(strReturnHtml);
                strReturnHtml = setFilterCond(strReturnHtml);

                // Closes the last reader and the connection. releaseDB swallows errors, including
                // those from a reader or connection that is still null.
                releaseDB(con, rec);
                Cursor.Current = Cursors.Default;
            }

            return strReturnHtml;

        }


        /// <summary>
        /// Marshal.ReleaseComObject decrements the runtime wrapper's reference count on the COM
        /// object. A null wrapper is skipped.
        /// </summary>
        private void releaseCOM(Object obj)
        {

            if (obj != null)
            {
                Marshal.ReleaseComObject(obj);
            }
        }

        /// <summary>
        /// Reads the whole template as UTF-8 from the entry assembly's folder, and the using block
        /// closes the file even if reading fails.
        /// </summary>
        private string getTemplate()
        {
            string strReturnHtml = "";
            Assembly assembly = Assembly.GetEntryAssembly();
            string path = assembly.Location;
            string folder = Path.GetDirectoryName(path);

            using (StreamReader reader = new StreamReader(
               folder + "\\" + strHtmlTemplate, Encoding.UTF8)
               )
            {
                strReturnHtml = reader.ReadToEnd(); // テンプレートを読み込む
            }
            return strReturnHtml;

        }

        /// <summary>
        /// 一覧表生成条件取得
        /// </summary>
        /// <param name="linkName"></param>
        /// <returns></returns>
        public string 一覧表生成条件取得(string linkName)
        {
            // Returns the WHERE text behind one figure, for the letter after the first underscore
            // of linkName, so "様式6-10_K" returns the same conditions as the K count. The letter is
            // upper-cased first. A letter without a case returns "", and a name with no underscore
            // throws IndexOutOfRangeException.
            string strReturnSQL = "";
            StringBuilder sb = new StringBuilder();

            // テーブル名
            string strTable = "dbo.[mm40_d" + string.Format("{0:000}", System.Convert.ToInt32(p_str団体))
             + "_共通_v]";

            // Only the second part of the split is used, so anything after a second underscore is
            // ignored.
            string[] strDiv = linkName.Split('_');
            switch (strDiv[1].ToUpper())
            {
                case "E":  // E：健診受診者数
                    sb.Append(getSQLWhere(strTable));
                    sb.Append(getSQLAppendWhere(strTable));
                    strReturnSQL = sb.ToString();
                    break;
                case "I":  // I：生活習慣病　治療中
                    sb.Append(getSQLWhere(strTable));
                    sb.Append(getSQLAppendWhere(strTable));
                    sb.Append("    AND");
                    sb.Append("        [階層化_ステップ４_治療中] = 1");
                    strReturnSQL = sb.ToString();
                    break;
                // J here selects records whose 治療中 flag is 0.
                case "J":  // J：治療なし
                    sb.Append(getSQLWhere(strTable));
                    sb.Append(getSQLAppendWhere(strTable));
                    sb.Append("    AND");
                    sb.Append("        [階層化_ステップ４_治療中] = 0");
                    strReturnSQL = sb.ToString();
                    break;
                case "K":  // K：生活習慣病のコントロール　良
                    sb.Append(getSQLWhere(strTable));
                    sb.Append(getSQLAppendWhere(strTable));
                    sb.Append("    AND");
                    sb.Append("        [階層化_ステップ４_治療中] >= 1");
                    sb.Append("    AND");
                    sb.Append("        [階層化_受診勧奨] = 0");
                    strReturnSQL = sb.ToString();
                    break;
                case "L":  // L：生活習慣病のコントロール　不良
                    sb.Append(getSQLWhere(strTable));
                    sb.Append(getSQLAppendWhere(strTable));
                    sb.Append("    AND");
                    sb.Append("        [階層化_ステップ４_治療中] >= 1");
                    sb.Append("    AND");
                    sb.Append("        [階層化_受診勧奨] >= 1");
                    strReturnSQL = sb.ToString();
                    break;
                case "M":  // M：受診必要
                    sb.Append(getSQLWhere(strTable));
                    sb.Append(getSQLAppendWhere(strTable));
                    sb.Append("    AND");
                    sb.Append("        [階層化_ステップ４_治療中] = 0");
                    sb.Append("    AND");
                    sb.Append("        [階層化_ステップ４] = 3");
                    sb.Append("    AND");
                    sb.Append("        [階層化_受診勧奨] > 0");
                    strReturnSQL = sb.ToString();
                    break;
                case "N":  // N：受診不必要
                    sb.Append(getSQLWhere(strTable));
                    sb.Append(getSQLAppendWhere(strTable));
                    sb.Append("    AND");
                    sb.Append("        [階層化_ステップ４_治療中] = 0");
                    sb.Append("    AND");
                    sb.Append("        [階層化_ステップ４] = 3");
                    sb.Append("    AND");
                    sb.Append("        [階層化_受診勧奨] = 0");
                    strReturnSQL = sb.ToString();
                    break;
                case "O":  // O：動機づけ支援
                    sb.Append(getSQLWhere(strTable));
                    sb.Append(getSQLAppendWhere(strTable));
                    sb.Append("    AND");
                    sb.Append("        [階層化_ステップ４] = 2");
                    strReturnSQL = sb.ToString();
                    break;
                case "P":  // P：積極的支援
                    sb.Append(getSQLWhere(strTable));
                    sb.Append(getSQLAppendWhere(strTable));
                    sb.Append("    AND");
                    sb.Append("        [階層化_ステップ４] = 1");
                    strReturnSQL = sb.ToString();
                    break;
                case "Q":  // Q：メタボ該当者
                    sb.Append(getSQLWhere(strTable));
                    sb.Append(getSQLAppendWhere(strTable));
                    sb.Append("    AND");
                    sb.Append("        [メタボ_判定] = 1");
                    strReturnSQL = sb.ToString();
                    break;
                case "R":  // R：メタボ予備群
                    sb.Append(getSQLWhere(strTable));
                    sb.Append(getSQLAppendWhere(strTable));
                    sb.Append("    AND");
                    sb.Append("        [メタボ_判定] = 2");
                    strReturnSQL = sb.ToString();
                    break;
                case "W":  // W：個別に働きかけを行った人の数
                    sb.Append(getSQLWhere(strTable));
                    sb.Append(getSQLAppendWhere(strTable));
                    sb.Append("    AND");
                    sb.Append("        [階層化_受診勧奨] > 0");
                    sb.Append("    AND");
                    sb.Append("        [階層化_ステップ４_治療中] = 0");
                    sb.Append("    AND");
                    sb.Append("        [保健指導_対象者] = 1");
                    sb.Append("    AND");
                    sb.Append("        [保健指導_初回_実施日] IS NOT NULL");
                    sb.Append("    AND");
                    sb.Append("        [保健指導_支援レベル] = 3");
                    sb.Append("    AND");
                    sb.Append("        [保健指導_実施時点コード] = 2");
                    strReturnSQL = sb.ToString();
                    break;
                case "X":  // X：実施者数
                    sb.Append(getSQLWhere(strTable));
                    sb.Append(getSQLAppendWhere(strTable));
                    sb.Append("    AND");
                    sb.Append("        [階層化_受診勧奨] = 0");
                    sb.Append("    AND");
                    sb.Append("        [階層化_ステップ４_治療中] = 0");
                    sb.Append("    AND");
                    sb.Append("        [保健指導_対象者] = 1");
                    sb.Append("    AND");
                    sb.Append("        [保健指導_初回_実施日] IS NOT NULL");
                    sb.Append("    AND");
                    sb.Append("        [保健指導_支援レベル] = 3");
                    sb.Append("    AND");
                    sb.Append("        [保健指導_実施時点コード] = 2");
                    strReturnSQL = sb.ToString();
                    break;
                case "Y":  // Y：動機づけ支援実施者数
                    sb.Append(getSQLWhere(strTable));
                    sb.Append(getSQLAppendWhere(strTable));
                    sb.Append("    AND");
                    sb.Append("        [保健指導_対象者] = 1");
                    sb.Append("    AND");
                    sb.Append("        [保健指導_初回_実施日] IS NOT NULL");
                    sb.Append("    AND");
                    sb.Append("        [階層化_ステップ４] = 2");
                    sb.Append("    AND");
                    sb.Append("        [保健指導_実施時点コード] = 2");
                    sb.Append("    AND");
                    sb.Append("        [保健指導_評価_実施日] IS NOT NULL");
                    strReturnSQL = sb.ToString();
                    break;
                case "Z": // Z：積極的支援実施者数
                    sb.Append(getSQLWhere(strTable));
                    sb.Append(getSQLAppendWhere(strTable));
                    sb.Append("    AND");
                    sb.Append("        [保健指導_対象者] = 1");
                    sb.Append("    AND");
                    sb.Append("        [保健指導_初回_実施日] IS NOT NULL");
                    sb.Append("    AND");
                    sb.Append("        [階層化_ステップ４] = 1");
                    sb.Append("    AND");
                    sb.Append("        [保健指導_実施時点コード] = 2");
                    sb.Append("    AND");
                    sb.Append("        [保健指導_評価_実施日] IS NOT NULL");
                    strReturnSQL = sb.ToString();
                    break;
            }
            return strReturnSQL;
        }

        /// <summary>
        /// Takes the letter after the first underscore, upper-cases it and returns its label. A
        /// letter with no label throws KeyNotFoundException, and a name without an underscore
        /// throws IndexOutOfRangeException.
        /// </summary>
        public string フィールド説明取得(string linkName)
        {
            string[] strDiv = linkName.Split('_');
            string key = strDiv[1].ToUpper();
            return field説明[key];
        }

        /// <summary>
        /// Opens the connection supplied by mm40Database.zzzSqlConnection. The caller owns it and
        /// must close it, as releaseDB and get団体名 do.
        /// </summary>
        private SqlConnection getConnection()
        {
            SqlConnection con = mm40Database.zzzSqlConnection();
            con.Open();
            return con;
        }

        /// <summary>
        /// Closes the reader first, ignoring any failure such as a null reader, then closes the
        /// connection through the overload below.
        /// </summary>
        private void releaseDB(SqlConnection con, SqlDataReader rec)
        {
            try
            {
                rec.Close();
            }
            catch (Exception)
            {
                // エラー無視
            }

            releaseDB(con);
        }

        /// <summary>
        /// Close errors are discarded, so cleanup never replaces an exception already propagating
        /// from the main work.
        /// </summary>
        private void releaseDB(SqlConnection con)
        {
            try
            {
                con.Close();
            }
            catch (Exception e)
            {
                e.ToString();
                // エラー無視
            }
        }

        /// <summary>
        /// Removes every item token so none can appear as raw text. It covers tokens whose queries
        /// never ran because of an early failure, and it also clears __D__, __F__ and __S__.
        /// </summary>
        private string setAllspace(string strHtml)
        {
            string strReturnHtml = null;

            strHtml = strHtml.Replace(itemA, "");
            strHtml = strHtml.Replace(itemB, "");
            strHtml = strHtml.Replace(itemC, "");
            strHtml = strHtml.Replace(itemD, "");
            strHtml = strHtml.Replace(itemE, "");
            strHtml = strHtml.Replace(itemF, "");
            strHtml = strHtml.Replace(itemI, "");
            strHtml = strHtml.Replace(itemJ, "");
            strHtml = strHtml.Replace(itemK, "");
            strHtml = strHtml.Replace(itemL, "");
            strHtml = strHtml.Replace(itemM, "");
            strHtml = strHtml.Replace(itemN, "");
            strHtml = strHtml.Replace(itemO, "");
            strHtml = strHtml.Replace(itemP, "");
            strHtml = strHtml.Replace(itemQ, "");
            strHtml = strHtml.Replace(itemR, "");
            strHtml = strHtml.Replace(itemS, "");
            strHtml = strHtml.Replace(itemT, "");
            strHtml = strHtml.Replace(itemU, "");
            strHtml = strHtml.Replace(itemW, "");
            strHtml = strHtml.Replace(itemX, "");
            strHtml = strHtml.Replace(itemY, "");
            strHtml = strHtml.Replace(itemZ, "");

            strHtml = strHtml.Replace(itemQQ, "");
            strHtml = strHtml.Replace(itemRR, "");

            strReturnHtml = strHtml;
            return strReturnHtml;
        }

        /// <summary>
        /// Fills the filter tokens on the page. "すべて" shows as "両方", and other values get "性"
        /// appended, so a null value shows as "性". A null year or age removes its token.
        /// </summary>
        private string setFilterCond(string strHtml)
        {
            string strReturnHtml = "";
            strHtml = strHtml.Replace(fltr年度, p_str年度);

            if (String.Equals(p_str性別, "すべて"))
            {
                strHtml = strHtml.Replace(fltr性別, "両方");
            }
            else
            {
                strHtml = strHtml.Replace(fltr性別, p_str性別 + "性");
            }

            strHtml = strHtml.Replace(fltr年齢下限, p_str年齢下限);
            strHtml = strHtml.Replace(fltr年齢上限, p_str年齢上限);

            strReturnHtml = strHtml;
            return strReturnHtml;
        }


        /// <summary>
        /// Builds the year, sex and age conditions. Comparing strTable with the view name chooses
        /// between the view's 個人_性別 and 個人_年度末年齢 columns and the plain 性別 and 年齢 columns of the
        /// other tables. It returns "" when nothing applies; otherwise the text is prefixed with
        /// WHERE.
        /// </summary>
        private string getSQLWhere(string strTable)
        {
            StringBuilder sb = new StringBuilder();

            // テーブル名
            string str共通テーブル = "dbo.[mm40_d" + string.Format("{0:000}", System.Convert.ToInt32(p_str団体))
                + "_共通_v]";


            // 検索条件「年度」
            if (!string.IsNullOrEmpty(p_str年度))
            {
                // Convert.ToInt32 throws FormatException on non-numeric text. A year of 0 or less
                // adds no condition.
                int n年度 = System.Convert.ToInt32(p_str年度);
                if (n年度 > 0)
                {
                    // The year condition is the only one written without a leading AND, because it
                    // is always the first condition in the clause.
                    sb.Append("    " + strTable + ".[年度] = " + p_str年度);
                }
            }

            // 検索条件「性別」
            if (!string.IsNullOrEmpty(p_str性別))
            {
                // "男" maps to 1 and "女" to 2. Any other value besides "すべて" compares against 0.
                if (!p_str性別.Equals("すべて"))
                {
                    int n性別 = 0;
                    if (p_str性別.Equals("男"))
                    {
                        n性別 = 1;
                    }
                    else if (p_str性別.Equals("女"))
                    {
                        n性別 = 2;
                    }

                    sb.Append("    AND");
                    if (str共通テーブル.Equals(strTable))
                    {
                        sb.Append("    " + strTable + ".[個人_性別] = " + n性別);
                    }
                    else
                        sb.Append("    " + strTable + ".[性別] = " + n性別);
                }
            }

            // 検索条件「年齢」
            if (!string.IsNullOrEmpty(p_str年齢下限))
            {
                // The number is checked only to skip negative bounds. The condition itself inserts
                // the original text, so "40" gives ">= 40".
                int n年齢下限 = System.Convert.ToInt32(p_str年齢下限);

                if (n年齢下限 >= 0)
                {
                    sb.Append("    AND");

                    if (str共通テーブル.Equals(strTable))
                    {
                        sb.Append("    " + strTable + ".[個人_年度末年齢] >= " + p_str年齢下限);
                    }
                    else
                    {
                        sb.Append("    " + strTable + ".[年齢] >= " + p_str年齢下限);
                    }
                }
            }
            if (!string.IsNullOrEmpty(p_str年齢上限))
            {
                int n年齢上限 = System.Convert.ToInt32(p_str年齢上限);

                if (n年齢上限 >= 0)
                {
                    sb.Append("    AND");
                    if (str共通テーブル.Equals(strTable))
                    {
                        sb.Append("    " + strTable + ".[個人_年度末年齢] <= " + p_str年齢上限);
                    }
                    else
                    {
                        sb.Append("    " + strTable + ".[年齢] <= " + p_str年齢上限);
                    }
                }
            }
            // Returns "" when no condition applied; otherwise it adds the WHERE keyword in front
            // of the conditions.
            if (string.IsNullOrEmpty(sb.ToString()))
            {
                return sb.ToString();
            }
            else
            {
                return "    WHERE" + sb.ToString();
            }
        }

        /// <summary>
        /// Adds the checkup-count and classification conditions as "AND …" pieces to be appended
        /// after getSQLWhere. For each classification, "すべて" adds nothing, null or empty requires
        /// the column to be '' or NULL, and any other value requires an exact match with single
        /// quotes doubled, so A'B becomes 'A''B'.
        /// </summary>
        private string getSQLAppendWhere(string strTable)
        {
            StringBuilder sb = new StringBuilder();

            // 検索条件「健診回数」
            if (!string.IsNullOrEmpty(p_str健診回数))
            {
                if (!p_str健診回数.Equals("すべて"))
                {
                    // Convert.ToInt32 rejects a non-numeric code with FormatException. "1" gives
                    // "= 1" and "2" gives ">= 2".
                    int n健診回数 = System.Convert.ToInt32(p_str健診回数);
                    sb.Append("        AND");
                    sb.Append("    " + strTable);

                    if (p_str健診回数.Equals("1"))
                    {
                        sb.Append(".[健診回数] = ");
                    }
                    else if (p_str健診回数.Equals("2"))
                    {
                        sb.Append(".[健診回数] >= ");
                    }
                    sb.Append(p_str健診回数);
                }
            }

            if (!string.IsNullOrEmpty(p_str分類１))
            {
                if (!p_str分類１.Equals("すべて"))
                {
                    sb.Append("        AND");
                    sb.Append("    " + strTable);

                    sb.Append(".[個人_分類１] = '");
                    // Doubling each single quote keeps the value inside its SQL string literal.
                    sb.Append(p_str分類１.Replace("'", "''"));
                    sb.Append("'");
                }
            }
            else
            {
                sb.Append("        AND");
                sb.Append("    (" + strTable);

                sb.Append(".[個人_分類１] = ''");
                sb.Append("        OR");
                sb.Append("    " + strTable);

                sb.Append(".[個人_分類１] IS NULL)");
                sb.Append("");

            }

            if (!string.IsNullOrEmpty(p_str分類２))
            {
                if (!p_str分類２.Equals("すべて"))
                {
                    sb.Append("        AND");
                    sb.Append("    " + strTable);

                    sb.Append(".[個人_分類２] = '");
                    sb.Append(p_str分類２.Replace("'", "''"));
                    sb.Append("'");
                }
            }
            else
            {
                sb.Append("        AND");
                sb.Append("    (" + strTable);

                sb.Append(".[個人_分類２] = ''");
                sb.Append("        OR");
                sb.Append("    " + strTable);

                sb.Append(".[個人_分類２] IS NULL)");
                sb.Append("");

            }


            if (!string.IsNullOrEmpty(p_str分類３))
            {
                if (!p_str分類３.Equals("すべて"))
                {
                    sb.Append("        AND");
                    sb.Append("    " + strTable);

                    sb.Append(".[個人_分類３] = '");
                    sb.Append(p_str分類３.Replace("'", "''"));
                    sb.Append("'");

                }
            }
            else
            {
                sb.Append("        AND");
                sb.Append("    (" + strTable);

                sb.Append(".[個人_分類３] = ''");
                sb.Append("        OR");
                sb.Append("    " + strTable);

                sb.Append(".[個人_分類３] IS NULL)");
                sb.Append("");

            }
            // The trailing spaces separate this text from whatever the caller appends next.
            sb.Append("   ");
            return sb.ToString();
        }
        /// <summary>
        /// GetOrdinal throws IndexOutOfRangeException when the column name is not in the result,
        /// which guards against a misspelled alias.
        /// </summary>
        private bool isDBNull(SqlDataReader rec, string strField)
        {
            return rec.IsDBNull(rec.GetOrdinal(strField));
        }

        /// <summary>
        /// NULL reads as 0. GetInt32 requires an int column, which holds for COUNT and for SUM over
        /// int columns.
        /// </summary>
        private int getDBInt(SqlDataReader rec, string strField)
        {
            if (isDBNull(rec, strField))
            {
                return 0;
            }
            else
            {
                return rec.GetInt32(rec.GetOrdinal(strField));
            }
        }
        private string replaceFilterConditon(string strReturnHtml)
        {
            string strHtmlTemplate = strReturnHtml;

            // 検索条件「年度」
            if (string.IsNullOrEmpty(p_str年度))
            {
                strHtmlTemplate = strHtmlTemplate.Replace(fltr年度, "");
            }
            else
            {
                strHtmlTemplate = strHtmlTemplate.Replace(fltr年度, p_str年度);
            }

            // 検索条件「性別」
            if (string.IsNullOrEmpty(p_str性別))
            {
                strHtmlTemplate = strHtmlTemplate.Replace(fltr性別, "");
            }
            else
            {
                strHtmlTemplate = strHtmlTemplate.Replace(fltr性別, p_str性別);
            }
            // 検索条件「年齢」
            if (string.IsNullOrEmpty(p_str年齢上限))
            {
                strHtmlTemplate = strHtmlTemplate.Replace(fltr年齢上限, "");
            }
            else
            {
                strHtmlTemplate = strHtmlTemplate.Replace(fltr年齢上限, p_str年齢上限);
            }
            if (string.IsNullOrEmpty(p_str年齢下限))
            {
                strHtmlTemplate = strHtmlTemplate.Replace(fltr年齢下限, "");
            }
            else
            {
                strHtmlTemplate = strHtmlTemplate.Replace(fltr年齢下限, p_str年齢下限);
            }
            return strHtmlTemplate;
        }

        /// <summary>
        /// 小数点以下切り捨て
        /// </summary>
        /// <param name="dValue">丸め対象の倍精度浮動小数点数</param>
        /// <param name="iDigits">戻り値の有効桁数の精度</param>
        /// <returns>iDigits に等しい精度の数値に切り捨てられた数値。</returns>
        private double ToRoundDown(double dValue, int iDigits)
        {
            double dCoef = System.Math.Pow(10, iDigits);

            if (dValue > 0)
                dValue = System.Math.Floor(dValue * dCoef) / dCoef;
            else
                dValue = System.Math.Ceiling(dValue * dCoef) / dCoef;

            return dValue;
        }

        /// <summary>
        /// 四捨五入
        /// </summary>
        /// <param name="dValue">丸め対象の倍精度浮動小数点数</param>
        /// <param name="iDigits">戻り値の有効桁数の精度</param>
        /// <returns>iDigits に等しい精度の数値に四捨五入された数値。</returns>
        private double ToHalfAdjust(double dValue, int iDigits)
        {
            // Rounds half away from zero at iDigits decimals. 66.666… with one digit becomes
            // 666.67 + 0.5 = 667.17, floored to 667, giving 66.7. Negatives are mirrored with
            // Ceiling, so −2.25 becomes −22.5 − 0.5 = −23, giving −2.3.
            double dCoef = System.Math.Pow(10, iDigits);

            if (dValue > 0)
                dValue = System.Math.Floor(dValue * dCoef + 0.5f) / dCoef;
            else
                dValue = System.Math.Ceiling(dValue * dCoef - 0.5f) / dCoef;

            return dValue;
        }

        /// <summary>
        /// ｇｉｆファイルを帳票出力ディレクトリにコピーする
        /// </summary>
        private bool copyImage()
        {
            // The destination is the output folder, then the group name, then temp. get団体名 runs
            // before the try, so an error while opening its connection reaches the caller. Copy
            // failures, such as a missing folder or file, return false, and an existing copy is
            // overwritten.
            bool ret = true;
            string outputPath = 実行環境.フォルダ.出力先フォルダ + string.Format("\\{0}\\temp", get団体名());
            try
            {
                Assembly assembly = Assembly.GetEntryAssembly();
                string path = assembly.Location;
                string folder = Path.GetDirectoryName(path);
                //output temp
                File.Copy(folder + "\\" + p_gifFile, outputPath + "\\" + p_gifFile, true);
            }
            catch
            {
                //error
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Looks up the group's name by number. When several rows match, the last one read wins; no
        /// row gives null, and a query error gives "".
        /// </summary>
        string get団体名()
        {
            //open connect
            SqlConnection con = getConnection();

            // ＳＱＬ文字列
            StringBuilder sb = null;

            sb = new StringBuilder();
            sb.Append("    SELECT");
            sb.Append("        団体名");
            sb.Append("    FROM");
            sb.Append("        mm40_団体");
            sb.Append("    WHERE");
            // int.Parse both checks the group number and normalises it, so "007" becomes 7 in the
            // SQL.
            sb.Append("        団体番号 = " + int.Parse(p_str団体).ToString());
            string strSQL = sb.ToString();

            SqlCommand SqlComand = null;
            SqlDataReader rec = null;
            string rtnStr = null;
            try
            {
                SqlComand = new SqlCommand(strSQL, con);
                rec = SqlComand.ExecuteReader();

                if (rec.HasRows)
                {
                    while (rec.Read())
                    {
                        rtnStr = getDBString(rec, "団体名");                        
                    }
                }
            }
            catch
            {
                rtnStr = "";
            }
            finally
            {
                rec.Close();
                con.Close();
            }
            return rtnStr;
        }
        /// <summary>
        /// NULL reads as ""; any other value is converted with ToString.
        /// </summary>
        private string getDBString(SqlDataReader rec, string strField)
        {
            if (isDBNull(rec, strField))
            {
                return "";
            }
            else
            {
                return rec[strField].ToString();
            }
        }


        /// <summary>
        /// A count of 0 becomes a borderless read-only text box showing 0. Any other count becomes
        /// a link named "様式6-10_" plus the letter, so K = 12 gives &lt;a href=""
        /// name="様式6-10_K"&gt;12&lt;/a&gt;&lt;/div&gt;. 一覧表生成条件取得 and フィールド説明取得 split that name at
        /// the underscore. Both forms end with a closing div tag.
        /// </summary>
        private string getOutPut(String strItem, int intValue)
        {
            string strReturnHtml = "";
            if (intValue == 0)
            {
                strReturnHtml = "<input name=\"\" name=\"TextBox" + strItem;
                strReturnHtml += "\" type=\"text\" value=\"0\" readonly=\"readonly\" id=\"TextBox" + strItem + "\"";
                strReturnHtml += " class=\"text\" style=\"border-width:0px;border-style:None;\" /></div>";
            }
            else
            {
                strReturnHtml = "<a href=\"\" name=\"様式6-10_" + strItem + "\"";
                strReturnHtml += ">" + intValue.ToString() + "</a></div>";
            }
            return strReturnHtml;
        }


    }
}
