// ホストプログラムのライブラリ mm50simple の代役（スタンドイン）です。
// 様式が呼び出す二つのメンバーだけを持ち、値は実行中のプログラムの App.config から読みます。
using System.Configuration;
using System.Data.SqlClient;

namespace mm50simple
{
    public static class mm40Database
    {
        /// <summary>
        /// 接続文字列 multimarker の、まだ開いていない接続を返します
        /// </summary>
        public static SqlConnection zzzSqlConnection()
        {
            return new SqlConnection(ConfigurationManager.ConnectionStrings["multimarker"].ConnectionString);
        }
    }

    public static class 実行環境
    {
        public static class フォルダ
        {
            /// <summary>
            /// 帳票の出力先フォルダ（appSettings の 出力先フォルダ）
            /// </summary>
            public static string 出力先フォルダ
            {
                get { return ConfigurationManager.AppSettings["出力先フォルダ"]; }
            }
        }
    }
}
