/*
 * Converts a meta file into an XML string in a flat dataset shape, with one element per state
 * rule. Convert first runs MetParser.Parser over the file. It then walks the parsed main table and
 * writes each row's condition type, action type, flattened condition data, flattened action data
 * and state name. The Write*Data helpers turn nested condition and action tables into compact text
 * such as "Name{value}" that can be read inline. On success the result is left in XML. On any
 * failure Convert returns false and LastError holds a message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

namespace MetToXML
{
    public class Converter
    {
        /// <summary>
        /// Set whenever Convert returns false, whether from a missing file, a parser error or a
        /// caught exception.
        /// </summary>
        public string LastError = "";
        /// <summary>
        /// Holds the generated document only after Convert has returned true.
        /// </summary>
        public string XML = "";
        public string MetaFilePath = "";

        public Converter(string metaFilePath)
        {
            MetaFilePath = metaFilePath;
        }

        /// <summary>
        /// Returns true and fills XML on success. Any cast or parse exception raised in the helpers
        /// below lands in the catch and becomes LastError.
        /// </summary>
        public bool Convert()
        {
            try
            {
                if(!File.Exists(MetaFilePath))
                {
                    LastError = "Unable to find file: " + MetaFilePath;
                    return false;
                }

                // Parse reads the whole file into p.MainTable. The loop below reads only that
                // in-memory table, not the file.
                MetParser.Parser p = new MetParser.Parser(MetaFilePath);
                if(p.Parse())
                {
                    XmlWriterSettings settings = new XmlWriterSettings();
                    settings.Indent = true;
                    settings.IndentChars = "\t";

                    MemoryStream stream = new MemoryStream();
                    // XmlWriterSettings.CloseOutput defaults to false, so closing the writer later
                    // leaves the MemoryStream open and readable.
                    XmlWriter writer = XmlWriter.Create(stream, settings);

                    // Write start
                    writer.WriteStartDocument();
                    // Element names use _x0020_, the XmlConvert encoding for a space, so readers
                    // that decode names see "Condition Type", "Action Data" and so on.
                    writer.WriteStartElement("NewDataSet");

                    for (int i = 0; i < p.MainTable.RowCount; i++)
                    {
                        // Use as basis for row element
                        MetParser.MetTable.Row r = p.MainTable.Rows[i];

                        // Write start of table element
                        writer.WriteStartElement("table");

                        // Add element that actually describes what the condition is
                        string CTypeString = ((MetParser.ConditionType)((MetParser.MetInteger)r["CType"]).Value).ToString();
                        // Casting the stored integer to the enum and calling ToString gives the
                        // member name. For example, CType 21 gives "Not", and an undefined value
                        // such as 99 comes out as "99".
                        writer.WriteElementString("Condition_x0020_Type", CTypeString);

                        string ATypeString = ((MetParser.ActionType)((MetParser.MetInteger)r["AType"]).Value).ToString();
                        writer.WriteElementString("Action_x0020_Type", ATypeString);

                        // Write condition data
                        writer.WriteElementString("Condition_x0020_Data", WriteConditionData(r));

                        // Write action data
                        writer.WriteElementString("Action_x0020_Data", WriteActionData(r));

                        // Write state
                        writer.WriteElementString("State", r["State"].ValueAsString());

                        writer.WriteEndElement();
                    }

                    writer.WriteEndElement();
                    writer.WriteEndDocument();

                    // End the document
                    writer.Flush();
                    // Close flushes the writer's remaining output into the stream before it is
                    // read back.
                    writer.Close();

                    // The stream position sits at the end after writing, so it must be rewound or
                    // ReadToEnd would return an empty string.
                    stream.Position = 0;

                    var reader = new StreamReader(stream);
                    XML = reader.ReadToEnd();

                    return true;

                }

                // Parse returned false, so the parser's own message is passed on.
                LastError = p.LastError;
                return false;

            }
            catch (Exception ex)
            {
                LastError = ex.Message;
            }

            return false;
        }

        /// <summary>
        /// Flattens a row's AData cell to text. Scalars are returned as they are. Tables for the
        /// Multiple action type (value 3) become a run of "ActionName{...}" entries. Any other
        /// table becomes its column-1 values joined by ';'.
        /// </summary>
        private string WriteActionData(MetParser.MetTable.Row row)
        {
            // A scalar value, even an empty string, is returned as is; only tables fall through to
            // the type-specific unpacking.
            string ADATA = row["AData"].ValueAsString();
            // TypeAsString returns "TABLE" for tables, so the comparison is made in lower case.
            if (row["AData"].TypeAsString().ToLower() != "table")
                return ADATA;
            else if (((MetParser.MetInteger)row["AType"]).Value == (int)MetParser.ActionType.Multiple)
            {
                // If action type is multiple we need to unpack it into actions
                MetParser.MetTable list = ((MetParser.MetTable)row["AData"]);
                // Each row of a Multiple table holds an action type in column 0 and that action's
                // data in column 1.
                List<string> talist = new List<string>();
                for (int i = 0; i < list.RowCount; i++)
                {
                    string innerATypeString = ((MetParser.ActionType)((MetParser.MetInteger)list[i][0]).Value).ToString();
                    // Nested data tables are reduced to their semicolon-joined column-1 values
                    // inside the braces.
                    if (list[i][1].TypeAsString().ToLower() == "table")
                    {
                        MetParser.MetTable mtl = (MetParser.MetTable)list[i][1];
                        talist.Add(innerATypeString + "{" + mtl.GetValues() + "}");
                    }
                    else
                    {
                        talist.Add(WriteRowValue(list[i]));
                    }
                }
                // Entries are joined with no separator. For example, rows (SetState, "Start") and
                // (ChatCommand, "/go") give "SetState{Start}ChatCommand{/go}".
                return string.Join("", talist.ToArray());

            }
            else
                return ((MetParser.MetTable)row["AData"]).GetValues();
        }

        /// <summary>
        /// Formats a scalar sub-action as "ActionName{value}", with the action type taken from
        /// column 0 and the value from column 1.
        /// </summary>
        private string WriteRowValue(MetParser.MetTable.Row row)
        {
            string atype = GetAType(row[0]);

            return atype + "{" + row[1].ValueAsString() + "}";
        }

        /// <summary>
        /// Flattens a row's CData cell according to its condition type. Scalars come back as text,
        /// and logical groups (All, Any, Not) go through WriteMultiConditionData.
        /// </summary>
        private string WriteConditionData(MetParser.MetTable.Row row)
        {
            MetParser.ConditionType ct = ((MetParser.ConditionType)((MetParser.MetInteger)row["CType"]).Value);
            string CDATA = row["CData"].ValueAsString();
            if (ct == MetParser.ConditionType.LandBlockE || ct == MetParser.ConditionType.LandCellE)
            {
                // For LandBlockE and LandCellE the integer is shown as eight uppercase hex digits.
                // For example, 305419896 becomes "12345678". The cast throws if such a row stores
                // a non-integer.
                CDATA = ((MetParser.MetInteger)row["CData"]).Value.ToString("X8");
            }
            // Scalars, even empty strings, are returned as is; only table data reaches the switch.
            if (row["CData"].TypeAsString().ToLower() != "table")
                return CDATA;
            else
            {
                // Only the logical group types hold lists of sub-conditions, so each of the three
                // is sent to the same recursive flattener.
                switch (ct)
                {
                    case MetParser.ConditionType.All:
                        return WriteMultiConditionData(row);
                    case MetParser.ConditionType.Any:
                        return WriteMultiConditionData(row);
                    case MetParser.ConditionType.Not:
                        return WriteMultiConditionData(row);
                }
                // Any other table-valued condition is reduced to its column-1 values joined by
                // ';'.
                return ((MetParser.MetTable)row["CData"]).GetValues();
            }
        }

        /// <summary>
        /// Flattens an All, Any or Not table in which each row is (condition type, data). Direct
        /// children become "Type{data}" with no separator between them. Deeper groups are written
        /// in the "Type: {...}" style by WriteEmbeddedMultiConditionData.
        /// </summary>
        private string WriteMultiConditionData(MetParser.MetTable.Row row)
        {
            MetParser.MetTable mt = ((MetParser.MetTable)row["CData"]);
            List<string> talist = new List<string>();
            for (int i = 0; i < mt.RowCount; i++)
            {
                MetParser.ConditionType innerCType = (MetParser.ConditionType)((MetParser.MetInteger)mt[i][0]).Value;
                // A nested group's data must be a table, since the cast below throws otherwise.
                if (innerCType == MetParser.ConditionType.All || innerCType == MetParser.ConditionType.Any || innerCType == MetParser.ConditionType.Not)
                {
                    MetParser.MetTable innerMt = (MetParser.MetTable)mt[i][1];
                    List<string> innerTal = new List<string>();
                    for (int innerI = 0; innerI < innerMt.RowCount; innerI++)
                    {
                        innerTal.Add(WriteEmbeddedMultiConditionData(innerMt[innerI]));
                    }
                    // For example, an Any child holding one ChatMessage row "hi" yields
                    // "Any{ChatMessage: {hi}}".
                    talist.Add(innerCType.ToString() + "{" + string.Join("", innerTal.ToArray()) + "}");
                }
                else
                {
                    if (mt[i][1].TypeAsString().ToLower() == "table")
                    {
                        talist.Add(innerCType.ToString() + "{" + ((MetParser.MetTable)mt[i][1]).GetValues() + "}");
                    }
                    else
                    {
                        // A scalar child is written as text, except that land block and land cell
                        // values get the same eight-digit hex form used at the top level.
                        string rowValue = mt[i][1].ValueAsString();
                        if(innerCType == MetParser.ConditionType.LandBlockE || innerCType == MetParser.ConditionType.LandCellE)
                        {
                            rowValue = ((MetParser.MetInteger)mt[i][1]).Value.ToString("X8");
                        }
                        talist.Add(innerCType.ToString() + "{" + rowValue + "}");
                    }
                }
            }
            // Joined with no separator, for example "Always{1}Any{ChatMessage: {hi}}".
            return string.Join("", talist.ToArray());
        }

        /// <summary>
        /// Recursively formats one row of a group nested below the top level, using "Type: {data}".
        /// Groups can nest to any depth, and each level recurses once for each of its rows.
        /// </summary>
        private string WriteEmbeddedMultiConditionData(MetParser.MetTable.Row row)
        {
            string ctString = GetCType(row[0]);
            // INNER CONDITION IS A LIST OF CONDITIONS (ALL|ANY... OR CONDITION IS DIRECTLY ON THE DATA)
            List<string> ret = new List<string>();
            // The comparison uses the enum name, so an undefined numeric type never matches a
            // group name and is treated as plain data.
            if (ctString == "All" || ctString == "Any" || ctString == "Not")
            {
                MetParser.MetTable innerMt = (MetParser.MetTable)row[1];
                List<string> innerTal = new List<string>();
                for (int innerI = 0; innerI < innerMt.RowCount; innerI++)
                {
                    innerTal.Add(WriteEmbeddedMultiConditionData(innerMt[innerI]));
                }
                ret.Add(ctString + ": {" + string.Join("", innerTal.ToArray()) + "}");
            }
            else
            {
                if (row[1].TypeAsString().ToLower() == "table")
                {
                    ret.Add(ctString + ": {" + ((MetParser.MetTable)row[1]).GetValues() + "}");
                }
                else
                {
                    string rowValue = row[1].ValueAsString();
                    // Column 0 is cast again to test for the land types, which need hex output.
                    MetParser.ConditionType rowCondType = (MetParser.ConditionType)((MetParser.MetInteger)row[0]).Value;
                    if(rowCondType == MetParser.ConditionType.LandBlockE || rowCondType == MetParser.ConditionType.LandCellE)
                    {
                        rowValue = ((MetParser.MetInteger)row[1]).Value.ToString("X8");
                    }
                    ret.Add(ctString + ": {" + rowValue + "}");
                }
            }
            // The list only ever holds one entry, so this returns that single formatted string.
            return string.Join("", ret.ToArray());
        }

        /// <summary>
        /// Throws InvalidCastException if the cell is not a MetInteger. Convert catches this.
        /// </summary>
        private string GetAType(MetParser.MetDataType data)
        {
            return ((MetParser.ActionType)((MetParser.MetInteger)data).Value).ToString();
        }

        /// <summary>
        /// Same as GetAType, but maps the value through ConditionType.
        /// </summary>
        private string GetCType(MetParser.MetDataType data)
        {
            return ((MetParser.ConditionType)((MetParser.MetInteger)data).Value).ToString();
        }
    }
}
