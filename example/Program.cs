// ホストプログラムの役をする例です。絞り込み条件を設定して様式を呼び出します。
// 使い方: Example.exe 団体 年度 健診回数 性別 年齢下限 年齢上限 分類１ 分類２ 分類３ [リンク名 | Excel]
using System;
using System.Data.SqlClient;
using System.IO;
using mm50simple;
using Styles4PS;

namespace Example
{
    public class Program
    {
        public static void Main(string[] args)
        {
            // Arguments 0 through 8 are required; with fewer than nine, indexing args throws
            // IndexOutOfRangeException before anything is printed.
            stl0505N style = new stl0505N();
            style.団体 = args[0];
            style.年度 = args[1];
            style.健診回数 = args[2];
            style.性別 = args[3];
            style.年齢下限 = args[4];
            style.年齢上限 = args[5];
            style.分類１ = args[6];
            style.分類２ = args[7];
            style.分類３ = args[8];
            Console.WriteLine(style.名前 + "　" + style.種別 + "　" + style.説明 + "　有償サポート：" + style.有償サポート);

            using (SqlConnection con = mm40Database.zzzSqlConnection())
            {
                con.Open();

                // ホストと同じく 出力先フォルダ\団体名\temp を作る
                SqlCommand cmd = new SqlCommand("SELECT 団体名 FROM mm40_団体 WHERE 団体番号 = " + int.Parse(args[0]), con);
                // int.Parse makes a non-numeric group argument fail with FormatException. If no
                // row matches, ExecuteScalar returns null and Path.Combine throws, so the group
                // number must exist in mm40_団体.
                Directory.CreateDirectory(Path.Combine(実行環境.フォルダ.出力先フォルダ, (string)cmd.ExecuteScalar(), "temp"));

                // The optional tenth argument picks the mode: none prints the aggregate result,
                // the exact, case-sensitive word Excel runs the Excel export, and any other value
                // is taken as a link name.
                if (args.Length < 10)
                {
                    Console.WriteLine(style.集計結果取得());
                }
                else if (args[9].Equals("Excel"))
                {
                    try
                    {
                        style.Excel出力();
                    }
                    catch (Exception e)
                    {
                        // Export errors are printed and not rethrown, so the connection is still
                        // disposed and the program exits normally.
                        Console.WriteLine("Excel出力が止まりました：" + e.GetType().FullName + "：" + e.Message);
                    }
                }
                else
                {
                    // リンクの説明と条件、条件で選ばれる人の一覧
                    string 条件 = style.一覧表生成条件取得(args[9]);
                    Console.WriteLine(style.フィールド説明取得(args[9]));
                    Console.WriteLine(条件);
                    // The view name carries the group number padded to three digits, so 7 gives
                    // dbo.[mm40_d007_共通_v]. The condition text is appended unchanged, so it must
                    // continue this SELECT as valid SQL.
                    cmd = new SqlCommand(string.Format("SELECT [健診_健診データ番号] FROM dbo.[mm40_d{0:000}_共通_v]", int.Parse(args[0])) + 条件, con);
                    using (SqlDataReader rec = cmd.ExecuteReader())
                    {
                        while (rec.Read())
                        {
                            Console.WriteLine(rec[0]);
                        }
                    }
                }
            }
        }
    }
}
