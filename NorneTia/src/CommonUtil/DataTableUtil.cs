/*
 * Reads delimited UTF-8 text into a DataTable and writes a DataTable back out as delimited UTF-8
 * text. Read parses records with TextFieldParser, builds columns from the first record, widens the
 * table when a later record is longer and stops at a row limit. If anything fails, Read moves the
 * file aside and returns null. Write emits an optional header and the rows, and passes every value
 * through QuoteField so quotes, separators, line breaks and edge spaces survive being read back.
 */
using Microsoft.VisualBasic.FileIO;
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;

namespace CommonUtil
{
    public static class DataTableUtil
    {
        /// <summary>
        /// CSVを読み込みDataTableを作成する
        /// </summary>
        /// <param name="filename">CSVファイル名</param>
        /// <param name="isHeader">要素名取得フラグ</param>
        /// <param name="limit">取得数（ヘッダー1行分込み）</param>
        /// <param name="delimiter">デリミター</param>
        /// <returns></returns>
        public static DataTable? Read(string filename, bool isHeader, long limit = long.MaxValue, string delimiter = ",")
        {
            try
            {
                // Counts the header as one extra record, so limit remains the number of data rows;
                // the MaxValue guard keeps the addition from wrapping to a negative limit.
                limit += isHeader && limit < long.MaxValue ? 1 : 0;
                long readCount = 0;
                var encode = Encoding.UTF8;
                // An empty delimiter is resolved by reading the file's first line before parsing
                // starts.
                delimiter = delimiter == string.Empty ?
                    GetDelimiter(filename, encode) : delimiter;
                DataTable dt = new();

                using TextFieldParser tfp = new(filename, encode)
                {
                    TextFieldType = FieldType.Delimited,
                    Delimiters = [delimiter],
                };

                while (!tfp.EndOfData)
                {
                    var cells = tfp.ReadFields();
                    if (cells == null)
                    {
                        continue;
                    }

                    // Only the first record builds columns: header cells become column names,
                    // otherwise columns are unnamed; duplicate header names make AddRange throw,
                    // which ends in the catch below.
                    if (readCount++ == 0)
                    {
                        dt.Columns.AddRange(
                            cells.Select(i =>
                                isHeader ? new DataColumn(i) : new DataColumn()
                            ).ToArray()
                        );

                        if (isHeader)
                        {
                            continue;
                        }
                    }

                    // 列数が足りない時は列を追加する
                    if (cells.Length > dt.Columns.Count)
                    {
                        // Columns added by a longer later record hold DBNull in the rows stored
                        // before it.
                        dt.Columns.AddRange(
                            Enumerable.Range(0, cells.Length - dt.Columns.Count)
                            .Select(i => new DataColumn())
                            .ToArray()
                        );
                    }

                    // Example: isHeader with limit 5 gives limit 6; the header is record 1,
                    // records 2 to 6 are stored and record 7 ends the loop. Widening happens
                    // before this check, so the stopping record can still add columns.
                    if (readCount > limit)
                    {
                        break;
                    }

                    var newRow = dt.NewRow();
                    // ReadFieldsを使用すると、ダブルクォーテーションは自動で外される
                    newRow.ItemArray = cells;
                    dt.Rows.Add(newRow);
                }

                return dt;
            }
            catch
            {
                // A move that itself fails is ignored and null is still returned.
                try
                {
                    // On any failure the source file is moved aside to filename.bak, keeping its
                    // data, and null is returned.
                    File.Move(filename, filename + ".bak", true);
                }
                catch
                {
                }

                return null;
            }
        }

        /// <summary>
        /// DataTableをCSVに書き込む
        /// </summary>
        /// <param name="dt">DataTable</param>
        /// <param name="filename">出力先ファイル</param>
        /// <param name="writeHeader">ヘッダ書き込みフラグ</param>
        /// <param name="delimiter">デリミタ</param>
        /// <param name="isAppend">追記するかどうか</param>
        public static void Write(DataTable dt, string filename, bool writeHeader, string delimiter = ",",
            bool isAppend = false)
        {
            // An error reaches the caller, so nothing, or only part, written is not taken as saved.
            try
            {
                // When appending to a file that already exists the header is skipped, so repeated
                // appends do not repeat it.
                bool isWriteHeader = writeHeader && (!isAppend || !File.Exists(filename));
                using StreamWriter sw = new(filename, isAppend, System.Text.Encoding.UTF8);

                if (isWriteHeader)
                {
                    var lines = dt.Columns.Cast<DataColumn>().Select(i => QuoteField(i.ColumnName)).ToArray();
                    sw.WriteLine(string.Join(delimiter, lines));
                }

                foreach (DataRow dr in dt.Rows)
                {
                    // Values are taken by column index; DBNull converts to an empty string, so
                    // missing values become empty fields.
                    var lines = Enumerable.Range(0, dt.Columns.Count).Select(i => QuoteField(dr[i].ToString() ?? string.Empty)).ToArray();
                    sw.WriteLine(string.Join(delimiter, lines));
                }
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// 最初の1行を読んでデリミタが,か\tかを判定する
        /// </summary>
        /// <param name="filename">ファイル名</param>
        /// <param name="encodeName">エンコード</param>
        /// <returns>デリミタ</returns>
        private static string GetDelimiter(string filename, Encoding encodeName)
        {
            using StreamReader sr = new(filename, encodeName);
            var str = sr.ReadLine();
            // The character whose split gives more pieces wins, and ties or an empty file choose
            // tab; e.g. "a,b\tc" splits into two pieces either way and returns "\t".
            return str != null && str.Split(',').Length > str.Split('\t').Length ? "," : "\t";
        }

        /// <summary>
        /// セルの値が改行やカンマを含む場合に、ダブルクオーテーションで囲む必要がある
        /// </summary>
        /// <param name="pField"></param>
        /// <returns></returns>
        internal static string QuoteField(string pField)
        {
            // ダブルクォーテーションで括る必要があるかチェック
            if (pField.Contains('\"') ||
                pField.Contains(',') || pField.Contains('\t') || pField.Contains('\r') || pField.Contains('\n') ||
                pField.StartsWith(" ") || pField.StartsWith("\t") ||                         // Excelの始めの空白減衰する（半角スペースがなくなる）
                pField.EndsWith(" ") || pField.EndsWith("\t"))                               // Excelの終わりの空白減衰する（半角スペースがなくなる）
            {
                // ダブルクォーテーションで括る
                if (!pField.Contains('\"'))
                {
                    // Values without a quote only need wrapping, e.g. " x" becomes "\" x\"" so the
                    // leading space survives; values with quotes have each one doubled first, so
                    // He said "hi" becomes "He said ""hi""".
                    return "\"" + pField + "\"";
                }

                // ダブルクォートを２つ重ねて、ダブルクォートで括る
                return "\"" + pField.Replace("\"", "\"\"") + "\"";
            }

            // Values without any of these characters, including the empty string, are written
            // unchanged.
            return pField;
        }
    }
}
