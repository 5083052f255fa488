/*
 * Tests the stl0505N report style: the field-description lookup, the condition text from
 * 一覧表生成条件取得, the HTML report from 集計結果取得 with its chart GIF, and how errors are returned. Each
 * test builds a fresh style through 様式, which fixes the group, the ages 40 to 74 and 分類２, so only
 * the year, exam count, sex and 分類１ vary. The database tests depend on the rows in data.sql. The
 * report tests share the temp folder, which one test deletes and another recreates.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Text.RegularExpressions;
using mm50simple;
using Styles4PS;
using Xunit;

namespace Styles4PS.Tests
{
    // データベースを使うテストは data.sql を載せた SQL Server の代役（127.0.0.1:14330）に接続します
    public class stl0505NTests
    {
        /// <summary>
        /// This is a relative path, so it resolves against the test run's working directory.
        /// </summary>
        private const string temp = "出力先/テスト健保/temp";

        private static stl0505N 様式(string 年度, string 健診回数, string 性別, string 分類１)
        {
            stl0505N style = new stl0505N();
            style.団体 = "1";
            style.年度 = 年度;
            style.健診回数 = 健診回数;
            style.性別 = 性別;
            style.年齢下限 = "40";
            style.年齢上限 = "74";
            style.分類１ = 分類１;
            style.分類２ = "すべて";
            style.分類３ = "";
            return style;
        }

        // data.sql の人数が決まっている絞り込み
        private static stl0505N 絞り込み()
        {
            return 様式("2024年度", "1回目の健診", "男", "A地区");
        }

        [Fact]
        public void フィールド説明取得はリンクの項目名を返す()
        {
            Assert.Equal("Q（メタボ該当者）", new stl0505N().フィールド説明取得("様式6-10_q"));
        }

        [Fact]
        public void 一覧表生成条件取得は絞り込み条件を組み立てる()
        {
            // The year 2024年度 yields 2024, 男 yields 1, 1回目の健診 yields = 1, and すべて drops the 分類１
            // clause entirely.
            string 条件 = 様式("2024年度", "1回目の健診", "男", "すべて").一覧表生成条件取得("様式6-10_E");
            Assert.Contains("dbo.[mm40_d001_共通_v].[年度] = 2024", 条件);
            Assert.Contains("dbo.[mm40_d001_共通_v].[個人_性別] = 1", 条件);
            Assert.Contains("dbo.[mm40_d001_共通_v].[健診回数] = 1", 条件);
            Assert.DoesNotContain("[個人_分類１]", 条件);

            // An empty 分類１ must match both empty strings and NULL, and 2回目以降 becomes >= 2.
            条件 = 様式("2024", "2回目以降", "女", "").一覧表生成条件取得("様式6-10_E");
            Assert.Contains("[個人_性別] = 2", 条件);
            Assert.Contains("[健診回数] >= 2", 条件);
            Assert.Contains("(dbo.[mm40_d001_共通_v].[個人_分類１] = ''        OR    dbo.[mm40_d001_共通_v].[個人_分類１] IS NULL)", 条件);

            // すべて removes the exam-count and sex clauses, and the apostrophe is doubled inside the
            // SQL literal.
            条件 = 様式("2024", "すべて", "すべて", "O'Neil").一覧表生成条件取得("様式6-10_E");
            Assert.DoesNotContain("[健診回数]", 条件);
            Assert.DoesNotContain("性別", 条件);
            Assert.Contains("[個人_分類１] = 'O''Neil'", 条件);
        }

        [Fact]
        public void 集計結果取得は絞り込んだ人数で帳票を作る()
        {
            Directory.CreateDirectory(temp);
            // Deleting the GIF first means the final File.Exists check proves that this run wrote
            // it.
            File.Delete(temp + "/I-5.gif");

            string html = 絞り込み().集計結果取得();

            Assert.Contains("2024年度　性別：男性　年齢：40～74", html);
            // Each linked count is an anchor named 様式6-10_ plus the item letter, so E=7 expects an
            // anchor named 様式6-10_E with the text 7.
            foreach (string 項目 in "E=7 I=2 K=1 L=1 M=1 N=1 O=2 P=1 Q=2 W=1 X=1 Y=1 Z=1".Split(' '))
            {
                string[] kv = 項目.Split('=');
                Assert.Contains("<a href=\"\" name=\"様式6-10_" + kv[0] + "\">" + kv[1] + "</a></div>", html);
            }
            Assert.Contains("value=\"0\" readonly=\"readonly\" id=\"TextBoxR\"", html);
            // Regex.Escape keeps the dot in values such as 58.3 literal.
            foreach (string 項目 in "A=15 B=12 C=3 D=5 F=58.3 J=5 S=66.7 T=5 U=3 QQ=1 RR=1".Split(' '))
            {
                string[] kv = 項目.Split('=');
                Assert.Matches("<td>" + kv[0] + "（[^<]*</td><td>" + Regex.Escape(kv[1]) + "</td>", html);
            }
            Assert.True(File.Exists(temp + "/I-5.gif"));
        }

        [Fact]
        public void 一覧表生成条件取得の条件は帳票と同じ人数を選ぶ()
        {
            using (SqlConnection con = mm40Database.zzzSqlConnection())
            {
                con.Open();
                foreach (string 項目 in "I=2 W=1 X=1 Y=1 Z=1".Split(' '))
                {
                    string[] kv = 項目.Split('=');
                    // The condition is appended straight after the view name, so its text must
                    // complete the query on its own.
                    string 条件 = 絞り込み().一覧表生成条件取得("様式6-10_" + kv[0]);
                    SqlCommand cmd = new SqlCommand("SELECT COUNT(*) FROM dbo.[mm40_d001_共通_v]" + 条件, con);
                    // Comparing the strings in the form I=2 puts the failing item letter in the
                    // assertion message.
                    Assert.Equal(項目, kv[0] + "=" + cmd.ExecuteScalar());
                }
            }
        }

        [Fact]
        public void Excel出力は集計してExcelの起動で止まる()
        {
            // Mono には Excel の COM がないので、ＳＱＬのエラーではなく起動のところで止まる
            Assert.Throws<PlatformNotSupportedException>(() => 絞り込み().Excel出力());
        }

        [Fact]
        public void 集計結果取得はエラーを様式のエラーで返し_tempフォルダがなければ空を返す()
        {
            Directory.CreateDirectory(temp);
            stl0505N style = 絞り込み();
            // An empty year makes the query fail, and the SqlException comes back wrapped in an
            // Exception with a fixed message.
            style.年度 = "";
            Exception e = Assert.Throws<Exception>(() => style.集計結果取得());
            Assert.Equal("様式処理実行時にエラーが発生しました。", e.Message);
            Assert.IsType<SqlException>(e.InnerException);

            Directory.Delete(temp, true);
            // Without the temp folder, the report method returns an empty string instead of
            // throwing.
            Assert.Equal("", 絞り込み().集計結果取得());
        }
    }
}
