/*
 * Stand-in for the platform's data layer (update4u.SPS.DataLayer) and its SQL Server database,
 * which are not here. It answers from the host's data file: a DataSet written with its schema,
 * one table per data layer class or per SQL query (named after the first table after FROM), with
 * columns named as the callers' aliases. It does not evaluate the platform's query language.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace update4u.SPS.DataLayer.Security
{
    public enum IsSecured
    {
        No,
        UseAlways
    }
}

namespace update4u.SPS.DataLayer
{
    using update4u.SPS.DataLayer.Security;

    public enum ColumnSelectOption
    {
        JustSpecified,
        List
    }

    public class SPSDataEngine
    {
        private static readonly SPSDataEngine instance = new SPSDataEngine();
        private DataSet data;

        public static SPSDataEngine Instance() => instance;

        /// <summary>True once the data file is loaded.</summary>
        public bool IsInitialized => data != null;

        /// <summary>The loaded data; tables may be changed in place.</summary>
        public DataSet Data => data;

        public void Load(string dataFile)
        {
            var dataSet = new DataSet();
            dataSet.ReadXml(dataFile, XmlReadMode.ReadSchema);
            data = dataSet;
        }

        internal DataTable Table(string name)
        {
            var dataSet = data;
            return dataSet != null && dataSet.Tables.Contains(name) ? dataSet.Tables[name] : null;
        }

        internal DataTable RequireTable(string name)
        {
            if (data == null)
                throw new InvalidOperationException("The data engine is not initialized.");
            return Table(name) ?? throw new DataException($"Invalid object name '{name}'.");
        }
    }

    public static class SPSDataEngineSchemaReader
    {
        private static readonly ConcurrentDictionary<Guid, string> ClassNames = new ConcurrentDictionary<Guid, string>();

        public static bool ClassExists(string className) => SPSDataEngine.Instance().Table(className) != null;

        public static Guid ClassGetIDFromName(string className)
        {
            SPSDataEngine.Instance().RequireTable(className);
            using (var md5 = MD5.Create())
            {
                var id = new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(className)));
                ClassNames[id] = className;
                return id;
            }
        }

        internal static string ClassGetNameFromID(Guid classId) =>
            ClassNames.TryGetValue(classId, out var name) ? name : throw new ArgumentException("Unknown class " + classId);
    }

    public class FragmentRequestBase
    {
        private readonly Guid classId;
        private readonly string columns;

        public FragmentRequestBase(Guid classId, ColumnSelectOption columnSelectOption, string columns)
        {
            this.classId = classId;
            this.columns = columns;
        }

        public IsSecured IsSecured { get; set; }

        public string Where { get; set; }

        public DataSet DataSet { get; private set; }

        /// <summary>
        /// Selects one column per expression, named by its alias, from the class's table: all rows
        /// for an empty Where or the always-true "1=1".
        /// </summary>
        public void Load()
        {
            if (!string.IsNullOrWhiteSpace(Where) && Where.Replace(" ", "") != "1=1")
                throw new NotSupportedException("The data layer stand-in does not evaluate the condition: " + Where);

            var stored = SPSDataEngine.Instance().RequireTable(SPSDataEngineSchemaReader.ClassGetNameFromID(classId));
            var names = SplitExpressions(columns).Select(AliasOf).ToArray();
            var result = new DataTable(stored.TableName);
            foreach (var name in names)
            {
                if (!stored.Columns.Contains(name))
                    throw new DataException($"Invalid column name '{name}' in {stored.TableName}.");
                result.Columns.Add(name, stored.Columns[name].DataType);
            }
            foreach (DataRow row in stored.Rows)
                result.Rows.Add(names.Select(n => row[n]).ToArray());

            DataSet = new DataSet();
            DataSet.Tables.Add(result);
        }

        private static IEnumerable<string> SplitExpressions(string text)
        {
            int depth = 0, start = 0;
            bool quoted = false;
            for (var i = 0; i < text.Length; i++)
            {
                var c = text[i];
                if (c == '\'') quoted = !quoted;
                else if (quoted) continue;
                else if (c == '(' || c == '[') depth++;
                else if (c == ')' || c == ']') depth--;
                else if (c == ',' && depth == 0)
                {
                    yield return text.Substring(start, i - start);
                    start = i + 1;
                }
            }
            yield return text.Substring(start);
        }

        private static string AliasOf(string expression)
        {
            var alias = Regex.Match(expression, @"\s+as\s+(\w+)\s*$", RegexOptions.IgnoreCase);
            return alias.Success ? alias.Groups[1].Value : expression.Trim();
        }
    }
}

namespace update4u.SPS.DataLayer.Command
{
    public static class DirectDbCommand
    {
        /// <summary>
        /// Lets configure fill a command, then answers with the data file's table named after the
        /// first table after FROM in its text. An object listed in the data file's Denied table
        /// fails as SQL Server does when the login lacks the permission.
        /// </summary>
        public static void FillDataSet(Action<IDbCommand> configure, DataSet dataSet)
        {
            using (var command = new System.Data.SqlClient.SqlCommand())
            {
                configure(command);
                var from = Regex.Match(command.CommandText ?? "", @"\bFROM\s+([\w.]+)", RegexOptions.IgnoreCase);
                if (!from.Success)
                    throw new NotSupportedException("The data layer stand-in answers only queries that read FROM a table.");
                var name = from.Groups[1].Value;
                var denied = SPSDataEngine.Instance().Table("Denied");
                if (denied != null && denied.AsEnumerable().Any(r => r.Field<string>("Object") == name))
                    throw new DataException($"The SELECT permission was denied on the object '{name}'.");
                dataSet.Tables.Add(SPSDataEngine.Instance().RequireTable(name).Copy());
            }
        }
    }
}
