/*
 * Writes Prometheus text exposition lines, either into an internal string buffer or into a
 * caller-supplied TextWriter. Callers write HELP and TYPE headers, then samples. Each call appends
 * its lines at once, so the output order is the call order. Help text and label values are escaped
 * so they stay on one line and inside their quotes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Evbetix.RENVILIO.CentralAdministration.BizLogic.Monitoring
{
    /// <summary>
    /// Info is written as "gauge" in TYPE lines.
    /// </summary>
    public enum MetricType { Counter, Gauge, Histogram, Summary, Info }

    public sealed class PrometheusMetricsBuilder
    {
        private readonly TextWriter _writer;
        private readonly StringBuilder _buffer;
        public PrometheusMetricsBuilder()
        {
            _buffer = new StringBuilder(4096);
            _writer = new StringWriter(_buffer, CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// With an external writer there is no buffer, so ToString returns an empty string and
        /// Render writes nothing. Output exists only in the supplied writer.
        /// </summary>
        public PrometheusMetricsBuilder(TextWriter writer)
        {
            if (writer == null) throw new ArgumentNullException("writer");
            _writer = writer;
        }
        public override string ToString()
        {
            if (_buffer == null) return string.Empty;
            return _buffer.ToString();
        }
        public PrometheusMetricsBuilder Help(string name, string help)
        {
            _writer.Write("# HELP "); _writer.Write(name); _writer.Write(' ');
            // Backslashes are escaped before newlines, so the backslash added for a newline is not
            // doubled. A null help text becomes an empty string.
            _writer.Write((help ?? "").Replace("\\", "\\\\").Replace("\n", "\\n")); _writer.Write('\n');
            return this;
        }
        public PrometheusMetricsBuilder Type(string name, MetricType type)
        {
            _writer.Write("# TYPE "); _writer.Write(name); _writer.Write(' ');
            _writer.Write(TypeToString(type)); _writer.Write('\n');
            return this;
        }
        /// <summary>
        /// Counter and Gauge produce identical sample lines; only the TYPE header tells them apart.
        /// </summary>
        public PrometheusMetricsBuilder Counter(string name, double value, IEnumerable<Tuple<string, string>> labels = null, long? timestampMs = null)
        {
            WriteSample(name, value, labels, timestampMs);
            return this;
        }
        public PrometheusMetricsBuilder Gauge(string name, double value, IEnumerable<Tuple<string, string>> labels = null, long? timestampMs = null)
        {
            WriteSample(name, value, labels, timestampMs);
            return this;
        }
        public void Render(TextWriter output) { if (_buffer != null) output.Write(_buffer.ToString()); }
        private void WriteSample(string name, double value, IEnumerable<Tuple<string, string>> labels = null, long? timestampMs = null)
        {
            _writer.Write(name);
            var arr = labels != null ? labels.ToArray() : null;
            // The label block is omitted entirely when there are no labels, giving "name value".
            if (arr != null && arr.Length > 0)
            {
                _writer.Write('{');
                for (var i = 0; i < arr.Length; i++)
                {
                    if (i > 0) _writer.Write(',');
                    _writer.Write(arr[i].Item1);
                    _writer.Write("=\"");
                    _writer.Write(EscapeLabelValue(arr[i].Item2));
                    _writer.Write('"');
                }
                _writer.Write('}');
            }
            _writer.Write(' ');
            // Invariant format with up to 16 decimals and no trailing zeros: 3.0 prints as "3" and
            // 0.25 as "0.25".
            _writer.Write(value.ToString("0.################", CultureInfo.InvariantCulture));
            if (timestampMs.HasValue)
            {
                _writer.Write(' ');
                _writer.Write(timestampMs.Value.ToString(CultureInfo.InvariantCulture));
            }
            _writer.Write('\n');
        }
        private static string TypeToString(MetricType t)
        {
            switch (t)
            {
                case MetricType.Counter: return "counter";
                case MetricType.Gauge: return "gauge";
                case MetricType.Histogram: return "histogram";
                case MetricType.Summary: return "summary";
                case MetricType.Info: return "gauge";
                default: return "gauge";
            }
        }
        private static string EscapeLabelValue(string v)
        {
            if (v == null) v = string.Empty;
            // Backslashes are escaped first, then newlines and quotes. For example, the value a"b
            // is written as a\"b.
            return v.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\"", "\\\"");
        }
    }
}
