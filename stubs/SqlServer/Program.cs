// SQL Server の代役（スタンドイン）です。
// 127.0.0.1 の指定ポートで SqlClient が送る TDS（プレログイン、ログイン、SQL バッチ）に答え、
// バッチを SQLite（データベースファイルを dbo として ATTACH）でそのまま実行して、
// 整数を INTN、それ以外を NVARCHAR の行として返します。SQLite のエラーは TDS のエラーで返します。
// 使い方: SqlServer <ポート> <データベースファイル> [起動時に実行する .sql ...]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace SqlServer
{
    public class Program
    {
        // 照合順序 LCID 0x0409（0x0411 は Mono の SqlClient にコードページ 932 がないため使えない）
        private static readonly byte[] Collation = new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        /// <summary>
        /// This path is set in Main before any connection opens, because openDatabase reads it each
        /// time.
        /// </summary>
        private static string p_strDatabase;

        public static void Main(string[] args)
        {
            p_strDatabase = args[1];

            // 起動時のＳＱＬファイルを実行する
            using (SqliteConnection con = openDatabase())
            {
                // Startup scripts run in argument order on a connection of their own, which is
                // disposed before listening starts. Only their changes to the attached file stay
                // visible to clients; anything created in the in-memory main database is lost.
                for (int i = 2; i < args.Length; i++)
                {
                    SqliteCommand cmd = con.CreateCommand();
                    cmd.CommandText = File.ReadAllText(args[i]);
                    cmd.ExecuteNonQuery();
                }
            }

            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                // Each client gets its own thread, and serve opens a separate SQLite connection
                // for it, so clients share only the database file.
                new Thread(() => serve(client)) { IsBackground = true }.Start();
            }
        }

        private static SqliteConnection openDatabase()
        {
            // The main database is an empty in-memory one and the file is attached under the
            // schema name dbo, so queries written as dbo.[table] reach the file's tables.
            SqliteConnection con = new SqliteConnection("Data Source=:memory:");
            con.Open();
            SqliteCommand cmd = con.CreateCommand();
            cmd.CommandText = "ATTACH DATABASE $file AS dbo";
            cmd.Parameters.AddWithValue("$file", p_strDatabase);
            cmd.ExecuteNonQuery();
            return con;
        }

        private static void serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            using (SqliteConnection con = openDatabase())
            {
                // EndOfStreamException from ReadExactly derives from IOException, so a connection
                // dropped in the middle of a packet also ends quietly here; SQLite errors are
                // turned into replies inside writeBatch.
                try
                {
                    int type;
                    byte[] message;
                    // Each complete request message gets one reply message; a null from
                    // readMessage means the client closed, and the loop ends.
                    while ((message = readMessage(stream, out type)) != null)
                    {
                        MemoryStream reply = new MemoryStream();
                        BinaryWriter w = new BinaryWriter(reply);
                        switch (type)
                        {
                            case 0x12: writePrelogin(w); break;
                            case 0x10: writeLogin(w); break;
                            case 0x01: writeBatch(w, con, message); break;
                            // An unrecognised message type still gets a reply, holding a single
                            // DONE token.
                            default: writeDone(w, 0, 0); break;
                        }
                        writeMessage(stream, reply.ToArray());
                    }
                }
                catch (IOException)
                {
                    // 接続が切れた
                }
            }
        }

        /// <summary>
        /// パケットを最後のもの（状態 0x01）まで読み、メッセージの本体を返します。接続が閉じたら null
        /// </summary>
        private static byte[] readMessage(Stream stream, out int type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            do
            {
                // With throwOnEndOfStream false, a closed connection returns a short count instead
                // of throwing; fewer than eight header bytes ends the session.
                if (stream.ReadAtLeast(header, 8, false) < 8)
                {
                    return null;
                }
                // The type comes from each packet's header, so the value returned is that of the
                // last packet, while the bodies are joined until status bit 0x01 marks the end.
                type = header[0];
                // Bytes 2 and 3 hold the packet length big-endian, including the 8-byte header;
                // for example 0x00 0x30 gives 48 and a 40-byte body.
                byte[] body = new byte[((header[2] << 8) | header[3]) - 8];
                stream.ReadExactly(body);
                message.Write(body);
            } while ((header[1] & 0x01) == 0);
            return message.ToArray();
        }

        /// <summary>
        /// 応答（型 0x04）を 4096 バイト以下のパケットに分けて送ります
        /// </summary>
        private static void writeMessage(Stream stream, byte[] message)
        {
            int offset = 0;
            byte packetId = 1;
            do
            {
                // Each packet carries at most 4088 data bytes, so a 10000-byte reply goes out as
                // 4088, 4088 and 1824 bytes with packet ids 1, 2 and 3, and status 0x01 only on
                // the last. An empty reply still sends one header-only packet marked last.
                int length = Math.Min(message.Length - offset, 4096 - 8);
                byte status = (byte)(offset + length == message.Length ? 0x01 : 0x00);
                stream.Write(new byte[] { 0x04, status, (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packetId++, 0 });
                stream.Write(message, offset, length);
                offset += length;
            } while (offset < message.Length);
        }

        private static void writePrelogin(BinaryWriter w)
        {
            // VERSION, ENCRYPTION（0x02 暗号化なし）, INSTOPT, THREADID, MARS
            byte[][] options = new byte[][] {
                new byte[] { 16, 0, 0x03, 0xE8, 0, 0 },
                new byte[] { 0x02 },
                new byte[] { 0x00 },
                new byte[] { 0, 0, 0, 0 },
                new byte[] { 0x00 } };
            // Option headers take five bytes each plus the 0xFF terminator, so data starts at 26:
            // version at 26, encryption at 32, then 33, 34 and 38. The option id written is the
            // array index, so the array order is the option numbering.
            int offset = options.Length * 5 + 1;
            for (int i = 0; i < options.Length; i++)
            {
                w.Write(new byte[] { (byte)i, (byte)(offset >> 8), (byte)offset, 0, (byte)options[i].Length });
                offset += options[i].Length;
            }
            w.Write((byte)0xFF);
            foreach (byte[] option in options)
            {
                w.Write(option);
            }
        }

        private static void writeLogin(BinaryWriter w)
        {
            // LOGINACK（TDS 7.4）
            string progName = "SqlServer";
            w.Write((byte)0xAD);
            // The length covers everything after it: interface byte, four version bytes, the
            // name's length byte and UTF-16 text, and four server-version bytes, which makes 28
            // for the nine-character name.
            w.Write((ushort)(1 + 4 + 1 + progName.Length * 2 + 4));
            w.Write((byte)1);
            w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            writeBVarChar(w, progName);
            w.Write(new byte[] { 16, 0, 0x03, 0xE8 });

            // ENVCHANGE 照合順序
            w.Write((byte)0xE3);
            // The length is 8: the type byte, the new value's length byte, five collation bytes
            // and a zero length for the old value.
            w.Write((ushort)(1 + 1 + Collation.Length + 1));
            w.Write((byte)7);
            w.Write((byte)Collation.Length);
            w.Write(Collation);
            w.Write((byte)0);

            writeDone(w, 0, 0);
        }

        private static void writeBatch(BinaryWriter w, SqliteConnection con, byte[] message)
        {
            // ALL_HEADERS の後ろが UTF-16LE のＳＱＬ
            int headers = BitConverter.ToInt32(message, 0);
            // The first four bytes of ALL_HEADERS give its total length, themselves included, so
            // they are also the offset where the SQL text begins.
            string strSQL = Encoding.Unicode.GetString(message, headers, message.Length - headers);

            string[] names;
            List<object[]> rows = new List<object[]>();
            int count;
            try
            {
                SqliteCommand cmd = con.CreateCommand();
                cmd.CommandText = strSQL;
                using (SqliteDataReader rec = cmd.ExecuteReader())
                {
                    names = new string[rec.FieldCount];
                    for (int i = 0; i < names.Length; i++)
                    {
                        names[i] = rec.GetName(i);
                    }
                    while (rec.Read())
                    {
                        object[] row = new object[names.Length];
                        rec.GetValues(row);
                        rows.Add(row);
                    }
                    // Statements without result columns report RecordsAffected instead; for
                    // example, an UPDATE that changes 3 rows sends a count of 3.
                    count = names.Length > 0 ? rows.Count : rec.RecordsAffected;
                }
            }
            catch (SqliteException e)
            {
                // The reply then holds only the ERROR and DONE tokens, with no column metadata or
                // rows.
                writeError(w, e.Message);
                return;
            }

            if (names.Length > 0)
            {
                // COLMETADATA: 整数だけの列は INTN(4)、ほかは NVARCHAR
                bool[] isInt = new bool[names.Length];
                w.Write((byte)0x81);
                w.Write((ushort)names.Length);
                for (int i = 0; i < names.Length; i++)
                {
                    // TrueForAll is true on an empty list, so every column of a query that returns
                    // no rows, and any column that is entirely NULL, is described as INTN.
                    isInt[i] = rows.TrueForAll(row => row[i] is long || row[i] is DBNull);
                    // Four zero bytes give the user type, then flags 0x0001 mark the column
                    // nullable.
                    w.Write(0);
                    w.Write((ushort)0x0001);
                    if (isInt[i])
                    {
                        w.Write(new byte[] { 0x26, 4 });
                    }
                    else
                    {
                        w.Write((byte)0xE7);
                        w.Write((ushort)8000);
                        w.Write(Collation);
                    }
                    writeBVarChar(w, names[i]);
                }

                // ROW
                foreach (object[] row in rows)
                {
                    w.Write((byte)0xD1);
                    for (int i = 0; i < names.Length; i++)
                    {
                        // NULL is sent as a zero length byte for INTN and as the length 0xFFFF for
                        // NVARCHAR.
                        if (row[i] is DBNull)
                        {
                            if (isInt[i])
                            {
                                w.Write((byte)0);
                            }
                            else
                            {
                                w.Write((ushort)0xFFFF);
                            }
                        }
                        else if (isInt[i])
                        {
                            w.Write((byte)4);
                            w.Write((int)(long)row[i]);
                        }
                        else
                        {
                            // Non-integer values are turned into text with the invariant culture,
                            // so 1.5 stays 1.5 in any locale; the prefix is the byte length, twice
                            // the character count.
                            byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(row[i], System.Globalization.CultureInfo.InvariantCulture));
                            w.Write((ushort)text.Length);
                            w.Write(text);
                        }
                    }
                }
            }
            // Status 0x10 tells the client that the count field is valid; for a result set it is
            // the number of rows sent.
            writeDone(w, 0x10, count);
        }

        /// <summary>
        /// ERROR（重大度 16）と DONE（エラー）。SqlClient は SqlException を投げます
        /// </summary>
        private static void writeError(BinaryWriter w, string text)
        {
            string server = "SqlServer";
            w.Write((byte)0xAA);
            // The length counts number 4, state 1, class 1, message length 2 with its UTF-16 text,
            // the server name with its length byte, an empty procedure name byte and line number
            // 4, so a 10-character message gives 52.
            w.Write((ushort)(4 + 1 + 1 + 2 + text.Length * 2 + 1 + server.Length * 2 + 1 + 4));
            w.Write(50000);
            w.Write((byte)1);
            w.Write((byte)16);
            w.Write((ushort)text.Length);
            w.Write(Encoding.Unicode.GetBytes(text));
            writeBVarChar(w, server);
            writeBVarChar(w, "");
            w.Write(1);
            // Status 0x02 marks this DONE as ending in error, so the client raises the ERROR
            // before it.
            writeDone(w, 0x02, 0);
        }

        private static void writeDone(BinaryWriter w, int status, long count)
        {
            w.Write((byte)0xFD);
            w.Write((ushort)status);
            w.Write((ushort)0);
            // The count is written as eight bytes, the DONE layout of the TDS 7.4 version
            // announced in LOGINACK.
            w.Write(count);
        }

        private static void writeBVarChar(BinaryWriter w, string text)
        {
            // The length byte counts UTF-16 characters, not bytes, since each character is written
            // as two bytes.
            w.Write((byte)text.Length);
            w.Write(Encoding.Unicode.GetBytes(text));
        }
    }
}
