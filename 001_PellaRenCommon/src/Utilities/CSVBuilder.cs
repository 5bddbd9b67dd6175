/*
 * Builds CSV text from a tree in which tables hold rows and header rows, and a row holds plain
 * cell values plus nested tables placed side by side in its columns. Each Add call returns its
 * receiver, and Back, Row, Table and the name indexers move through the tree, so data is built
 * with chained calls. Compilation works bottom-up: a table stacks the lines of its rows, and a row
 * spreads its name, values and nested tables across as many lines as its tallest nested table.
 * Every row is padded with empty cells to the width of the widest row in its table.
 */
using EZMetrology.Debugging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace PellaRen.Common.Utilities
{
    public sealed class CSVBuilder
    {
        /// <summary>
        /// A row's cells come in order: its name, then each plain value and nested table in the
        /// order they were added. CompileToLines needs a non-null parent table, which
        /// CSVTable.AddRow always supplies.
        /// </summary>
        public class CSVRow
        {
            public string Name { get; private set; }
            /// <summary>
            /// The name counts one column, each plain value counts one, and each nested table
            /// counts its full width. Example: name "A", values "1" and "2", and a nested table two
            /// cells wide give 5.
            /// </summary>
            public int ValueCount {
                get 
                {
                    int count = Name == null ? 0 : 1; //  count name of table as a value
                    foreach (object row in valueList) // row may refer to object or table
                    {
                        if (!(row is CSVTable table)) // row is object
                        {
                            count++; // count each object as a single value
                            continue;
                        }
                        count += table.ValueCount; // count each table
                    }
                    return count;
                }
            }
            /// <summary>
            /// The row spans 1 line if it has a name or a plain value, or more if a nested table is
            /// taller. An empty unnamed row spans 0 lines and emits nothing.
            /// </summary>
            public int LineCount {
                get
                {
                    int count = Name == null ? 0 : 1;
                    foreach (object row in valueList)
                    {
                        if (!(row is CSVTable table))
                        {
                            count = Math.Max(count, 1);
                            continue;
                        }
                        count = Math.Max(count, table.LineCount);
                    }
                    return count;
                }
            }

            /// <summary>
            /// Looks up a sibling row by name in the parent table, and adds it there if it is
            /// absent.
            /// </summary>
            public CSVRow this[string name] => parent?[name];

            /// <summary>
            /// Lets chained calls step into the most recently added nested table, or climb to the
            /// parent table when the row has no nested table.
            /// </summary>
            public CSVTable Table => (CSVTable)valueList.LastOrDefault(value => value is CSVTable) ?? parent;

            private readonly CSVTable parent = null;
            private List<object> valueList = new List<object>();

            /// <summary>
            /// A comma-separated name is split: the first part becomes Name and the rest are added
            /// as values, so "Temp,20,21" gives Name "Temp" and two cells.
            /// </summary>
            public CSVRow(object parent, string name = null) 
            {
                this.parent = (CSVTable)parent;
                if (name != null)
                {
                    List<string> names = new List<string>(name.Split(','));
                    name = names[0];
                    names.Remove(names[0]);
                    names.ForEach(value => AddValue(value));
                }
                Name = name;
            }
            public CSVRow AddTable(string name = null)
            {
                valueList.Add(new CSVTable(this, name));
                return this;
            }

            /// <summary>
            /// Null is ignored. The value's text is split on commas into separate cells without
            /// quoting, so "1,2" fills two columns.
            /// </summary>
            public CSVRow AddValue(object value)
            {
                if (value == null)
                    return this;
                List<string> values = new List<string>(value.ToString().Split(','));
                valueList.AddRange(values);
                return this;
            }

            public CSVTable Back()
            {
                return parent;
            }

            public string[] CompileToLines()
            {
                // totalMissingValues is never negative, because the table's ValueCount is the
                // maximum over its rows, this row included.
                int totalLines = LineCount;
                int totalMissingValues = parent.ValueCount - ValueCount;

                List<string> lineList = new List<string>();
                // storage holds one list of lines per column group, and the final loop reads line
                // i from each group.
                List<List<string>> storage = new List<List<string>>();

                // The name is repeated on every line, so each output line of a multi-line row
                // still carries it.
                if (Name != null) // only used by Tables and not Rows
                {
                    List<string> nameList = new List<string>(totalLines);
                    for (int i = 0; i < totalLines; i++)
                        nameList.Add(Name);
                    storage.Add(nameList);
                }

                foreach (object obj in valueList)
                {
                    List<string> objLines = null;
                    if (obj is CSVTable table) // obj refers to a table
                    {
                        objLines = new List<string>(table.CompileToLines());
                        // Shorter nested tables are padded with lines of ValueCount - 1 commas,
                        // which are empty cells, so the columns after them stay aligned.
                        while (objLines.Count < totalLines)
                            objLines.Add(new string(',', Math.Max(0, table.ValueCount - 1)));
                    }
                    else // obj refers to an object
                        objLines = new List<string>() { obj.ToString() };
                    storage.Add(objLines);
                }
                // These padding groups have no lines, so each one becomes a single empty cell on
                // every line and widens the row to the table's width.
                storage.AddRange(Enumerable.Repeat(new List<string>(), totalMissingValues));

                // Example: row "A" with values "1" and "2" and a nested table with rows "x1,y1"
                // and "x2,y2" yields "A,1,2,x1,y1" and "A,,,x2,y2". Plain values appear only on
                // the first line.
                for (int i = 0; i < totalLines; i++)
                {
                    List<string> lineValueList = new List<string>();
                    foreach (List<string> list in storage)
                    {
                        if (i < list.Count)
                        {
                            lineValueList.Add(list[i]);
                        }
                        else
                        {
                            lineValueList.Add(string.Empty);
                        }
                    }
                    lineList.Add(string.Join(",", lineValueList));
                }
                return lineList.ToArray();
            }
        }

        /// <summary>
        /// Header cells for a table: explicit headers come first, then, if an auto format is set,
        /// generated headers fill the remaining columns up to the table's width.
        /// </summary>
        public class CSVHeaderRow
        {
            /// <summary>
            /// Counts only explicit headers, so auto headers never widen the table.
            /// </summary>
            public int ValueCount
            {
                get
                {
                    return headerList.Count;
                }
            }

            public int LineCount => 1;

            private CSVTable parent = null;
            private List<string> headerList = new List<string>();
            private string autoHeaderFormat = null;
            private Func<int, int> autoHeaderIndexFunc = null;

            public CSVHeaderRow(object parent)
            {
                this.parent = (CSVTable)parent;
            }
            /// <summary>
            /// Splits on commas like CSVRow.AddValue. The default empty string adds one empty
            /// header cell.
            /// </summary>
            public CSVHeaderRow AddHeader(string header = "")
            {
                List<string> headers = new List<string>(header.Split(','));
                headerList.AddRange(headers);
                return this;
            }

            /// <summary>
            /// indexFunc receives the absolute column index, not the position after the explicit
            /// headers. With "Name" explicit, format "P{0}", i =&gt; i + 1 and three columns, the
            /// line is "Name,P2,P3".
            /// </summary>
            public CSVHeaderRow AddHeaderAuto(string headerFormat, Func<int, int> indexFunc)
            {
                autoHeaderFormat = headerFormat;
                autoHeaderIndexFunc = indexFunc;
                return this;
            }

            /// <summary>
            /// Passing a null format turns auto headers off again.
            /// </summary>
            public CSVHeaderRow AddHeaderAuto(string headerFormat= null) => AddHeaderAuto(headerFormat, index => index);

            public CSVTable Back()
            {
                return parent;
            }

            public string CompileToLine()
            {
                int valueCount = parent.ValueCount;
                List<string> headers = new List<string>();
                // Without an auto format the line ends after the explicit headers and can be
                // shorter than the data rows.
                for (int i = 0; i < valueCount; i++)
                {
                    if (i < headerList.Count)
                    {
                        headers.Add(headerList[i]);
                    }
                    else if (autoHeaderFormat != null) headers.Add(string.Format(autoHeaderFormat, autoHeaderIndexFunc(i)));
                }
                return string.Join(",", headers);
            }
        }

        /// <summary>
        /// A list of rows and header rows stacked vertically. A nested table's parent is the row it
        /// sits in, and the root table's parent is null.
        /// </summary>
        public class CSVTable
        {
            public string Name { get; private set; }
            /// <summary>
            /// The width is that of the widest row or header row, while LineCount below adds up the
            /// rows' line counts.
            /// </summary>
            public int ValueCount
            {
                get
                {
                    int count = 0;
                    foreach (object row in rowList)
                    {
                        switch (row)
                        {
                            case CSVRow rowObject:
                                count = Math.Max(count, rowObject.ValueCount);
                                break;
                            case CSVHeaderRow headerObject:
                                count = Math.Max(count, headerObject.ValueCount);
                                break;
                        }
                    }
                    return count;
                }
            }
            public int LineCount
            {
                get
                {
                    int count = 0;
                    foreach (object row in rowList)
                    {
                        switch (row)
                        {
                            case CSVRow rowObject:
                                count += rowObject.LineCount;
                                break;
                            case CSVHeaderRow headerObject:
                                count += headerObject.LineCount;
                                break;
                            default:
                                count++;
                                break;
                        }
                    }
                    return count;
                }
            }

            /// <summary>
            /// Returns the first row with that Name or appends a new one, so indexing twice by the
            /// same plain name reaches the same row.
            /// </summary>
            public CSVRow this[string name]
            {
                get
                {
                    CSVRow row = rowList.OfType<CSVRow>().FirstOrDefault(obj => obj.Name == name);
                    if (row == null)
                    {
                        row = AddRow(name).Row;
                    }
                    return row;
                }
            }

            /// <summary>
            /// Returns the last added row, so AddRow(...).Row reaches the new row. With no rows it
            /// climbs to the parent row, which is null at the root.
            /// </summary>
            public CSVRow Row => (CSVRow)rowList.LastOrDefault(row => row is CSVRow) ?? parent;
            /// <summary>
            /// Returns the last header row, or null if none was added.
            /// </summary>
            public CSVHeaderRow HeaderRow => (CSVHeaderRow)rowList.LastOrDefault(row => row is CSVHeaderRow);


            private readonly CSVRow parent = null;
            private List<object> rowList = new List<object>();
            public CSVTable(object parent, string name = null)
            {
                this.parent = (CSVRow)parent;
                Name = name;
            }

            public CSVTable AddRow(string name = null)
            {
                rowList.Add(new CSVRow(this, name));
                return this;
            }

            public CSVTable AddHeaderRow()
            {
                rowList.Add(new CSVHeaderRow(this));
                return this;
            }

            public CSVRow Back()
            {
                return parent;
            }

            public string[] CompileToLines()
            {
                int totalValues = ValueCount;

                List<string> lineList = new List<string>();
                foreach (object row in rowList)
                {
                    switch (row)
                    {
                        case CSVRow rowObject:
                            // A row can add several lines, while a header row adds exactly one.
                            lineList.AddRange(rowObject.CompileToLines());
                            break;
                        case CSVHeaderRow headerObject:
                            lineList.Add(headerObject.CompileToLine());
                            break;
                        default:
                            lineList.Add(string.Join(",", Enumerable.Repeat(row.ToString(), totalValues)));
                            break;
                    }
                }
                return lineList.ToArray();
            }
        }

        /// <summary>
        /// The last row of the root table, or null when there is none.
        /// </summary>
        public CSVRow Row => csvTable.Row;

        private readonly CSVTable csvTable = null;
        public CSVBuilder()
        {
            // The root table has no parent row and no name.
            csvTable = new CSVTable(null, null);
        }

        public CSVBuilder AddRow(string name = null)
        {
            csvTable.AddRow(name);
            return this;
        }


        public bool WriteToFile(string path)
        {
            // Compiled outside the try, so failures while building lines reach the caller. Only
            // write errors make the method return false.
            string[] lines = CompileCSVToLines();
            try
            {
                File.WriteAllLines(path, lines);
            }
            catch (Exception e)
            {
                // On a write error it logs, breaks into an attached debugger and returns false
                // instead of throwing.
                Logger.Log("Failed to write CSV to file.", LogType.Error, e);
                if (Debugger.IsAttached)
                    Debugger.Break();
                return false;
            }
            return true;
        }

        private string[] CompileCSVToLines()
        {
            return csvTable.CompileToLines();
        }
    }
}
