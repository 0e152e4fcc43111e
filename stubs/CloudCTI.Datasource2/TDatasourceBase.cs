// Stand-in for the base-class library of the telephony host that loads the datasource; the real one
// is not published. It holds only what the plug-in calls, and the one call through which a host
// drives a datasource.
using System;
using System.Collections.Generic;

namespace CloudCTI.Datasource2
{
    public enum TDatasourceFieldTypeEnum { Text, Phonenumber, URL }

    public enum TDatasourceLogLevelEnum { Warning, Error }

    /// <summary>
    /// One column of the imported rows.
    /// </summary>
    public class TDatasourceField
    {
        public string Identifier { get; set; }
        public string FieldLabel { get; set; }
        public TDatasourceFieldTypeEnum FieldType { get; set; }
    }

    /// <summary>
    /// A datasource as the host drives it: settings first, then the fields, then rows until the
    /// datasource has no more.
    /// </summary>
    public abstract class TDatasourceBase
    {
        /// <summary>
        /// Fields in the order in which the datasource registered them.
        /// </summary>
        public List<TDatasourceField> Fields { get; } = new List<TDatasourceField>();

        /// <summary>
        /// Set by the datasource when an import could not be completed.
        /// </summary>
        public bool Failed { get; protected set; }

        /// <summary>
        /// Raised for each message that the datasource logs.
        /// </summary>
        public event Action<TDatasourceLogLevelEnum, string> LogEvent;

        /// <summary>
        /// Runs an import as the host does and hands back the rows, at most aRequestSize of them.
        /// </summary>
        public List<string[]> Import(string aJsonDatasourceSettings, bool aFullImport, int aRequestSize)
        {
            InitializeDatasource(aJsonDatasourceSettings, aFullImport);
            CreateDatasourceFields();
            List<string[]> Rows = new List<string[]>();
            int Index = 0;
            while (AddDatasourceRows(ref Index, aRequestSize, null, Rows))
            {
            }
            return Rows;
        }

        /// <summary>
        /// Starts a new import: no fields yet, and not failed.
        /// </summary>
        protected virtual void InitializeDatasource(string aJsonDatasourceSettings, bool aFullImport)
        {
            Fields.Clear();
            Failed = false;
        }

        protected abstract void CreateDatasourceFields();

        /// <summary>
        /// Adds rows to aList from aIndex on; returns false when no more rows follow.
        /// </summary>
        protected abstract bool AddDatasourceRows(ref int aIndex, int aRequestSize, int? aTotal, List<string[]> aList);

        protected void AddDatasourceField(TDatasourceField aField)
        {
            Fields.Add(aField);
        }

        protected void FireLogEvent(TDatasourceLogLevelEnum aLevel, string aMessage)
        {
            LogEvent?.Invoke(aLevel, aMessage);
        }
    }
}
