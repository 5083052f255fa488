using Styles4PS;
using Xunit;

namespace Styles4PS.Tests
{
    public class stl0505NTests
    {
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
            style.分類３ = "すべて";
            return style;
        }

        [Fact]
        public void フィールド説明取得はリンクの項目名を返す()
        {
            Assert.Equal("Q（メタボ該当者）", new stl0505N().フィールド説明取得("様式6-10_q"));
        }

        [Fact]
        public void 一覧表生成条件取得は絞り込み条件を組み立てる()
        {
            string 条件 = 様式("2024年度", "1回目の健診", "男", "すべて").一覧表生成条件取得("様式6-10_E");
            Assert.Contains("dbo.[mm40_d001_共通_v].[年度] = 2024", 条件);
            Assert.Contains("dbo.[mm40_d001_共通_v].[個人_性別] = 1", 条件);
            Assert.Contains("dbo.[mm40_d001_共通_v].[健診回数] = 1", 条件);
            Assert.DoesNotContain("[個人_分類１]", 条件);

            条件 = 様式("2024", "2回目以降", "女", "").一覧表生成条件取得("様式6-10_E");
            Assert.Contains("[個人_性別] = 2", 条件);
            Assert.Contains("[健診回数] >= 2", 条件);
            Assert.Contains("(dbo.[mm40_d001_共通_v].[個人_分類１] = ''        OR    dbo.[mm40_d001_共通_v].[個人_分類１] IS NULL)", 条件);

            条件 = 様式("2024", "すべて", "すべて", "O'Neil").一覧表生成条件取得("様式6-10_E");
            Assert.DoesNotContain("[健診回数]", 条件);
            Assert.DoesNotContain("性別", 条件);
            Assert.Contains("[個人_分類１] = 'O''Neil'", 条件);
        }
    }
}
