/*
 * Reads a line-based meta file into a tree of typed values. The file starts with a version number
 * and a line that is skipped. After that comes a table: a column count, one name per column, one
 * y/n indexed flag per column, a row count, and then, for every cell, a type code line followed by
 * that type's value. Each MetDataType subclass reads its own value from a StreamReader that they
 * all share. Because of that, the order of calls must match the order of the file exactly, and a
 * nested table simply continues reading from the same position. MetTable rows store cells by
 * column name. The parsed tree can be printed to the console or written out as raw XML.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;

namespace MetToXML.MetParser
{
    /// <summary>
    /// Members are numbered from 0 in the order listed, so None is 0, Multiple is 3 and
    /// DestroyAllViews is 15. Reordering them would change how stored integers are read.
    /// </summary>
    enum ActionType
    {
        None, SetState, ChatCommand, Multiple, EmbeddedNavRoute, CallState, ReturnFromCall, ExpressionAct, ChatWithExpression, WatchdogSet, WatchdogClear, GetVTOption, SetVTOption, CreateView, DestroyView, DestroyAllViews
    };

    /// <summary>
    /// Numbered from Never = 0 upward, for example All = 2, Any = 3, LandBlockE = 17, LandCellE =
    /// 18 and Not = 21.
    /// </summary>
    enum ConditionType { Never = 0, Always, All, Any, ChatMessage, MainPackSlotsLE, SecondsInStateGE, NavrouteEmpty, Died, VendorOpen, VendorClosed, ItemCountLE, ItemCountGE, MonsterCountWithinDistance, MonstersWithPriorityWithinDistance, NeedToBuff, NoMonstersWithinDistance, LandBlockE, LandCellE, PortalspaceEnter, PortalspaceExit, Not, SecondsInStatePersistGE, TimeLeftOnSpellGE, BurdenPercentGE, DistanceToAnyRoutePointGE, Expression, ClientDialogPopup, ChatMessageCapture };

    /// <summary>
    /// Base type for every cell value. Parse reads from the shared reader and reports failure
    /// through the return value and LastError.
    /// </summary>
    abstract class MetDataType
    {
        public string LastError;
        abstract internal bool Parse();
        public abstract void Print();
        public abstract void WriteXML(XmlWriter writer);
        public abstract string TypeAsString();
        public abstract string ValueAsString();
    }

    class MetInteger : MetDataType
    {
        StreamReader sr;
        /// <summary>
        /// Stays -1 until Parse runs. A failed TryParse leaves it at 0.
        /// </summary>
        public int Value = -1;

        public MetInteger(StreamReader sr)
        {
            this.sr = sr;
        }

        public override void Print()
        {
            Console.Write("{0}", Value);
        }

        public override void WriteXML(XmlWriter writer)
        {
            writer.WriteElementString("integer", Value.ToString());
        }

        public override string TypeAsString()
        {
            return "i";
        }

        public override string ValueAsString()
        {
            return Value.ToString();
        }

        internal override bool Parse()
        {
            try
            {
                string line = sr.ReadLine();
                // The whole line must be an integer. Surrounding text or an empty line fails the
                // parse.
                if (!int.TryParse(line, out Value))
                {
                    LastError = "Unable to parse integer from: " + line;
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
            }

            LastError = "Unable to parse integer.";
            return false;
        }
    }

    class MetDouble : MetDataType
    {
        StreamReader sr;
        public double Value = -1;

        public MetDouble(StreamReader sr)
        {
            this.sr = sr;
        }

        public override void Print()
        {
            Console.Write("{0}", Value);
        }

        public override void WriteXML(XmlWriter writer)
        {
            // The invariant culture keeps the decimal point as '.' regardless of the machine's
            // locale, both here and when parsing.
            writer.WriteElementString("double", Value.ToString(CultureInfo.InvariantCulture));
        }

        public override string TypeAsString()
        {
            return "d";
        }

        public override string ValueAsString()
        {
            return Value.ToString(CultureInfo.InvariantCulture);
        }

        internal override bool Parse()
        {
            try
            {
                string line = sr.ReadLine();
                // Accepts exponents and thousands separators, but only in invariant-culture form.
                if (!double.TryParse(line, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out Value))
                {
                    LastError = "Unable to parse double from: " + line;
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
            }

            LastError = "Unable to parse integer.";
            return false;
        }
    }
    
    /// <summary>
    /// A length-prefixed block of characters. It can span several lines because it is read by count
    /// rather than by line.
    /// </summary>
    class MetByteArray : MetDataType
    {
        StreamReader sr;
        public string Data = "";
        static int navFileIndex = 1;

        public MetByteArray(StreamReader sr)
        {
            this.sr = sr;
        }

        public override void Print()
        {
            Console.Write(Data ?? "");
        }
        
        public override string TypeAsString()
        {
            return "ba";
        }

        public override void WriteXML(XmlWriter writer)
        {
            writer.WriteElementString("bytearray", Data);
        }

        public override string ValueAsString()
        {
            return Data;
        }

        internal override bool Parse()
        {
            try
            {
                string buffer = sr.ReadLine();
                // Get byte array length
                int byteLen = 0;
                // The first line gives how many characters follow.
                if (!int.TryParse(buffer, out byteLen))
                {
                    LastError = "Error parsing byteLine for MetByteArray";
                    return false;
                }

                char[] bytes = new char[byteLen];
                // Reads exactly that many characters straight after the length line. Any line
                // break that comes after the block is left for the next ReadLine.
                sr.Read(bytes, 0, bytes.Length);
                
                // A zero length is stored as the text "[None]" rather than an empty string.
                Data = (byteLen > 0) ? new string(bytes) : "[None]";

                return true;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
            }

            LastError = "Unable to parse string.";
            return false;
        }
    }

    class MetString : MetDataType
    {
        StreamReader sr;
        public string Value = "";

        public MetString(StreamReader sr)
        {
            this.sr = sr;
        }

        public override void Print()
        {
            Console.Write(Value ?? "");
        }

        public override void WriteXML(XmlWriter writer)
        {
            writer.WriteElementString("string", Value);
        }

        public override string TypeAsString()
        {
            return "s";
        }

        public override string ValueAsString()
        {
            return Value;
        }

        internal override bool Parse()
        {
            try
            {
                // The whole next line is the value. At end of stream ReadLine gives null and this
                // still returns true.
                Value = sr.ReadLine();
                return true;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
            }

            LastError = "Unable to parse string.";
            return false;
        }
    }

    /// <summary>
    /// Entry point for reading a meta file. Call Parse before ToXML or Print, since both use
    /// MainTable.
    /// </summary>
    class Parser
    {
        public int Version;
        public string LastError;
        public string FileName;
        public MetTable MainTable;

        public Parser(string fileName)
        {
            FileName = fileName;
        }

        /// <summary>
        /// Returns true only when the version line and the whole main table parse. Otherwise
        /// LastError explains the failure.
        /// </summary>
        public bool Parse()
        {
            try
            {
                if(!File.Exists(FileName))
                {
                    LastError = "Could not find meta file: " + FileName;
                    return false;
                }

                // The reader is disposed when this block exits, so all parsing has to finish
                // inside it.
                using(StreamReader sr = File.OpenText(FileName))
                {
                    // First line version number
                    string buffer = sr.ReadLine();
                    // The version must be an integer on the first line.
                    if(!int.TryParse(buffer, out Version))
                    {
                        SetError("Could not read version header: " + buffer);
                        return false;
                    }

                    // Next line should say "TABLE"
                    sr.ReadLine();
                    // Build table and parse into meta data class structures
                    MainTable = new MetTable(sr);
                    // MetTable.Parse reads the rest of the file through the same reader, including
                    // any nested tables.
                    if(!MainTable.Parse())
                    {
                        LastError = MainTable.LastError;
                        return false;
                    }

                    return true;
                }
            }
            catch(Exception ex)
            {
                LastError = ex.Message;
            }

            // After an exception, SetError replaces the exception message with this general
            // message and also prints it.
            SetError("Could not parse meta file: " + FileName);
            return false;
        }

        /// <summary>
        /// Writes the parsed structure in its raw form: columns with their indexed flags, then each
        /// row's typed cells. This shape differs from the one Converter produces.
        /// </summary>
        internal void ToXML(string outputFile)
        {
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            settings.IndentChars = "\t";

            using (XmlWriter writer = XmlWriter.Create(outputFile, settings))
            {
                MainTable.WriteXML(writer);

                writer.Flush();
                writer.Close();
            }
        }

        public void Print()
        {
            // Only the part after the last directory separator is shown.
            Console.WriteLine("Meta File: " + FileName.Split(Path.DirectorySeparatorChar).Last());
            Console.WriteLine(string.Format("Meta Version: {0}", Version));
            MainTable.Print();
        }

        /// <summary>
        /// Records the message and echoes it to the console.
        /// </summary>
        void SetError(string error)
        {
            LastError = error;
            Console.WriteLine(error);
        }

        public string GetMIMBXML()
        {
            string ret = "";



            for (int i = 0; i < MainTable.RowCount; i++)
            {
                ConditionType cType = (ConditionType)((MetInteger)MainTable[i]["CType"]).Value;
                ActionType aType = (ActionType)((MetInteger)MainTable[i]["AType"]).Value;
                string name = ((MetString)MainTable[i]["State"]).Value;

                
            }

            return ret;
        }
    }

    /// <summary>
    /// A table value. It reads its header and then its rows, in that order, from the shared reader.
    /// A cell whose type code is "TABLE" recurses into a new MetTable on the same reader.
    /// </summary>
    class MetTable : MetDataType
    {
        StreamReader sr;
        public int ColumnCount = 0;
        public int RowCount = 0;
        /// <summary>
        /// ColumnNames and ColumnIndexing are parallel lists kept in file order, so index i in one
        /// matches index i in the other.
        /// </summary>
        public List<string> ColumnNames = new List<string>();
        public List<bool> ColumnIndexing = new List<bool>();
        public List<Row> Rows = new List<Row>();

        public MetTable(StreamReader sr)
        {
            this.sr = sr;
        }

        /// <summary>
        /// Walks rows and columns by position through the integer indexer, so every cell must
        /// already be filled.
        /// </summary>
        public override void WriteXML(XmlWriter writer)
        {
            writer.WriteStartElement("table");
            writer.WriteStartElement("cols");
            for (int i = 0; i < ColumnCount; i++)
            {
                writer.WriteStartElement("col");
                // The flag is written through bool.ToString, giving "True" or "False".
                writer.WriteAttributeString("indexed", ColumnIndexing[i].ToString());
                writer.WriteString(ColumnNames[i]);
                writer.WriteEndElement();
            }
            writer.WriteEndElement(); // end "cols"

            writer.WriteStartElement("rows");
            for (int r = 0; r < RowCount; r++)
            {
                writer.WriteStartElement("row");
                for (int c = 0; c < ColumnCount; c++)
                {
                    this[r][c].WriteXML(writer);
                }
                writer.WriteEndElement(); // end "row"
            }
            writer.WriteEndElement(); // end "rows"

            writer.WriteEndElement(); // end "table"
        }

        /// <summary>
        /// Matches the type code that ParseRow looks for when it creates a nested table.
        /// </summary>
        public override string TypeAsString()
        {
            return "TABLE";
        }

        /// <summary>
        /// A table has no scalar text, so flattening code has to check TypeAsString before relying
        /// on this.
        /// </summary>
        public override string ValueAsString()
        {
            return "";
        }

        public Row this[int index]
        {
            get { return Rows[index]; }
            set { Rows[index] = value; }
        }

        /// <summary>
        /// The four steps mirror the file layout and must run in this order because each consumes
        /// lines from the reader.
        /// </summary>
        internal override bool Parse()
        {
            if (!ParseColumnCount())
                return false;
            if (!ParseColumnNames())
                return false;
            if (!ParseColumnIndexes())
                return false;
            if (!ParseBody())
                return false;

            return true;
        }

        /// <summary>
        /// The first line of a table gives how many columns it has. It sets the loop bounds for
        /// names, flags and every row.
        /// </summary>
        bool ParseColumnCount()
        {
            try
            {
                string buffer = sr.ReadLine();
                if(!int.TryParse(buffer, out ColumnCount))
                {
                    LastError = "Unable to parse ColumnCount for table: " + buffer;
                    return false;
                }

                return true;
            }
            catch(Exception ex)
            {
                LastError = ex.Message;
            }

            LastError = "Unable to parse ColumnCount for table";
            return false;
        }

        bool ParseColumnNames()
        {
            try
            {
                for(int columnIndex = 0; columnIndex < ColumnCount; columnIndex++)
                {
                    string columnName = sr.ReadLine();
                    // A blank line or end of stream counts as a missing column name.
                    if (string.IsNullOrEmpty(columnName))
                    {
                        LastError = string.Format("Unable to parse ColumnName at column #{0} in table", columnIndex);
                        return false;
                    }

                    // Store column names in list maintaining order as read from file
                    ColumnNames.Add(columnName);
                }

                return true;
            }
            catch(Exception ex)
            {
                LastError = ex.Message;
            }

            LastError = "Unable to parse ColumnNames for table";
            return false;
        }

        bool ParseColumnIndexes()
        {
            try
            {
                for(int columnIndex = 0; columnIndex < ColumnCount; columnIndex++)
                {
                    string isIndexed = sr.ReadLine();
                    bool indexed = false;
                    // Only a lowercase "y" or "n" is accepted, and anything else stops the parse.
                    if (isIndexed == "y")
                        indexed = true;
                    else if (isIndexed == "n")
                        indexed = false;
                    else
                    {
                        LastError = string.Format("Unable to read column isIndexed value at column #{0} in table", columnIndex);
                        return false;
                    }

                    ColumnIndexing.Add(indexed);
                }

                return true;
            }
            catch(Exception ex)
            {
                LastError = ex.Message;
            }

            LastError = "Unable to parse isIndexed column values for table";
            return false;
        }

        bool ParseBody()
        {
            try
            {
                // The row count line follows directly after the last indexed flag.
                string buffer = sr.ReadLine();
                if(!int.TryParse(buffer, out RowCount))
                {
                    LastError = "Unable to parse RowCount for table";
                    return false;
                }

                // Stops at the first bad row. Rows read before it stay in Rows, but the table
                // still reports failure.
                for(int rowIndex = 0; rowIndex < RowCount; rowIndex++)
                {
                    if(!ParseRow())
                    {
                        // Keeps a more specific message from ParseRow if one was set.
                        if (string.IsNullOrEmpty(LastError))
                            LastError = string.Format("Unable to parse row #{0} in table", rowIndex);
                        return false;
                    }
                }

                return true;
            }
            catch(Exception ex)
            {
                LastError = ex.Message;
            }

            return false;
        }

        bool ParseRow()
        {
            try
            {
                // Each row keeps a reference to its table so that positional lookups can resolve
                // column names.
                Row row = new Row(this);

                for(int columnIndex = 0; columnIndex < ColumnCount; columnIndex++)
                {
                    // Each cell starts with a type code line: "TABLE", "i", "d", "ba" or "s".
                    // These match what TypeAsString returns for each type.
                    string typeCode = sr.ReadLine();
                    MetDataType data = null;

                    if (typeCode == "TABLE")
                        data = new MetTable(sr);
                    else if (typeCode == "i")
                        data = new MetInteger(sr);
                    else if (typeCode == "d")
                        data = new MetDouble(sr);
                    else if (typeCode == "ba")
                        data = new MetByteArray(sr);
                    else if (typeCode == "s")
                        data = new MetString(sr);


                    // An unknown code, or a null at end of stream, leaves data unset.
                    if (data == null)
                    {
                        LastError = "Something went wrong parsing child table row, unknown type maybe: " + typeCode;
                        return false;
                    }

                    // The cell reads its own value lines, so the reader is in place for the next
                    // cell's type code.
                    if(!data.Parse())
                    {
                        LastError = data.LastError;
                        if (string.IsNullOrEmpty(LastError))
                            LastError = "Something went wrong parsing child table row.";
                        return false;
                    }
                    // Cells are keyed by column name, so a repeated column name overwrites the
                    // earlier cell in the same row.
                    row[ColumnNames[columnIndex]] = data;
                }

                // Store row, order doesn't matter
                Rows.Add(row);
                return true;
            }
            catch(Exception ex)
            {
                LastError = ex.Message;
            }

            return false;
        }

        public override void Print()
        {
            Console.WriteLine("Table:");
            Console.WriteLine(string.Format("\tColumn Count: {0}", ColumnCount));
            Console.WriteLine("\tColumn Names: " + string.Join(", ", ColumnNames.ToArray()));
            Console.WriteLine("\tColumn IsIndexed: " + string.Join(", ", ColumnIndexing.Select<bool, string>(i=>{return (i)?"yes":"no";}).ToArray()));
            Console.WriteLine(string.Join("\t", ColumnNames.ToArray()));

            for(int i = 0; i < RowCount; i++)
            {
                this[i].Print();
            }
        }

        /// <summary>
        /// Joins column 1 of every row with ';'. For example, rows whose second cells are "a" and
        /// "b" give "a;b". Cells of nested tables contribute "" because tables have no scalar text.
        /// </summary>
        public string GetValues()
        {
            List<string> ret = new List<string>();
            for (int i = 0; i < RowCount; i++)
            {
                ret.Add(this[i][1].ValueAsString());
            }
            return string.Join(";", ret.ToArray());
        }

        /// <summary>
        /// One row of cells, stored by column name and also reachable by column position through
        /// the parent table.
        /// </summary>
        public class Row
        {
            public MetTable ParentTable;
            /// <summary>
            /// Keyed by column name, so lookups by position go through ParentTable.ColumnNames.
            /// </summary>
            Dictionary<string, MetDataType> Data = new Dictionary<string, MetDataType>();

            public Row(MetTable parentTable)
            {
                ParentTable = parentTable;
            }

            public MetDataType this[int index]
            {
                get
                {
                    // An index at or above ColumnCount gives null instead of throwing.
                    string columnName = (index < ParentTable.ColumnCount) ? ParentTable.ColumnNames[index] : null;
                    return (string.IsNullOrEmpty(columnName)) ? null : this[columnName];
                }
                set
                {
                    string columnName = (index < ParentTable.ColumnCount) ? ParentTable.ColumnNames[index] : null;
                    this[columnName] = value;
                }
            }

            public MetDataType this[string columnName]
            {
                // Throws KeyNotFoundException for a column name that the row does not hold.
                get { return Data[columnName]; }
                set { Data[columnName] = value; }
            }

            public void Print()
            {
                // Dictionary order is used here, so the output is not guaranteed to follow the
                // column order.
                foreach(KeyValuePair<string, MetDataType> kvp in Data)
                {
                    Console.Write(kvp.Value.ValueAsString() + "\t");
                }
                Console.Write("\n");
            }
        }
    }
}
