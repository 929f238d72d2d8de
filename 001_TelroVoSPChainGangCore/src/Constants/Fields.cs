/*
 * Holds the shared SharePoint field definitions, internal name plus SPFieldType, for the
 * configuration list and the report list, so entities and list code refer to the same column
 * names.
 */
using System;
using Microsoft.SharePoint;

namespace TelroVo.SPChainGang.Core.Constants
{
    public static class Fields
    {
        public static class ConfigurationListFields
        {
            /// <summary>
            /// Target holds the old URL pattern, Destination its replacement, and Level an integer
            /// nesting level; ConfigurationMapping reads exactly these three.
            /// </summary>
            public static Field Target = new Field("__Target", SPFieldType.Note);
            public static Field Destination = new Field("__Destination", SPFieldType.Note);
            public static Field Level = new Field("__Level", SPFieldType.Integer);
        }

        public static class ReportListFields
        {
            /// <summary>
            /// ReportRecord.Update writes Origin, Detected and Replacement, plus the
            /// additional-info column below.
            /// </summary>
            public static Field Origin = new Field("__Origin", SPFieldType.Note);
            public static Field Detected = new Field("__Detected", SPFieldType.Note);
            public static Field Replacement = new Field("__Replacement", SPFieldType.Note);
            /// <summary>
            /// Additional info has no custom column; it is stored in the list's built-in Title
            /// field.
            /// </summary>
            public static Field AdditionalInfo = new Field("Title", SPFieldType.Text);
        }

        [Serializable]
        public class Field
        {
            public Field(string name)
            {
                InternalName = name;
            }

            public Field(string name, SPFieldType type) : this(name)
            {
                Type = type;
            }

            public string InternalName { get; set; }

            public SPFieldType Type { get; set; }
        }
    }
}
