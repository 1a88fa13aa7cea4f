using System;
using System.IO;

namespace Valnovo.ESales.Connector.Report
{
    /// <summary>
    /// Utility class that eases writing a CSV file with the 2 conditions that it is to be able to opened in Excel
    /// and that all the values are known at once. This class takes care of escaping and line feeding and makes the
    /// client code more readable.
    /// </summary>
    /// <seealso cref="Report.ExportToExcel"/>
    internal class ExcelWriter
    {
        /// <summary>
        /// The separator is a semicolon, not a comma. Any cell containing it must be quoted.
        /// </summary>
        private static readonly char SEPARATOR = ';';
        private static readonly char QUOTE = '"';
        private static readonly char LF = '\n';
        /// <summary>
        /// Rows always end with CRLF, regardless of the platform's newline.
        /// </summary>
        private static readonly string CRLF = "\r\n";

        private readonly StreamWriter _stream;
        private bool firstCellOnRow = true;

        public ExcelWriter(FileInfo f)
        {
            // CreateText overwrites an existing file and uses UTF-8 encoding.
            _stream = f.CreateText();
        }

        private void WriteEscaped(string unquoted)
        {
            bool shouldQuote = false;
            for (int i = 0; i < unquoted.Length; i++)
            {
                var c = unquoted[i];
                // Quoting is only needed when the text contains the separator, a line feed or a
                // quote. Other text is written as is.
                if (c == SEPARATOR || c == LF || c == QUOTE)
                {
                    shouldQuote = true;
                    break;
                }
            }
            if (shouldQuote)
            {
                _stream.Write(QUOTE);
                for (int i = 0; i < unquoted.Length; i++)
                {
                    var c = unquoted[i];
                    if (c == QUOTE)
                    {
                        //Quote inside quote just twice is the way to escape
                        _stream.Write(QUOTE);
                        // A quote inside a quoted cell is doubled. For example, a"b is written as
                        // "a""b".
                        _stream.Write(QUOTE);
                    }
                    else
                    {
                        _stream.Write(c);
                    }
                }
                _stream.Write(QUOTE);
            }
            else
            {
                _stream.Write(unquoted);
            }
        }


        /// <summary>
        /// Puts a new cell on the current row, inserting a separator as needed.
        /// </summary>
        /// <param name="o">the object to put in the cell</param>
        /// <returns>this <c>ExcelWriter</c></returns>
        public ExcelWriter Cell(Object o)
        {
            // The separator goes before every cell except the first on a row, so rows never begin
            // or end with a stray separator.
            if (firstCellOnRow)
            {
                firstCellOnRow = false;
            }
            else
            {
                _stream.Write(SEPARATOR);
            }
            // A null value writes an empty cell. Otherwise the object's ToString is used, so a
            // Rate prints as a percent.
            string str = o == null ? "" : o.ToString();
            WriteEscaped(str);
            return this;
        }

        /// <summary>
        /// Start a new row.
        /// </summary>
        /// <returns>this <c>ExcelWriter</c></returns>
        public ExcelWriter NextRow()
        {
            _stream.Write(CRLF);
            firstCellOnRow = true;
            return this;
        }

        /// <summary>
        /// Write any remaining contents to the underlying file.
        /// </summary>
        public void Flush()
        {
            _stream.Flush();
        }

        /// <summary>
        /// Close the underlying file.
        /// </summary>
        public void Close()
        {
            _stream.Close();
        }
    }
}
