/*
 * Builds indented JSON text in a StringBuilder through explicit begin, end and property calls. A
 * stack holds one flag per open object or array, saying whether anything has been written in it
 * yet; that flag decides whether a comma is needed. A pending-name flag keeps a value on the same
 * line as its property name. Callers must pair every Begin with the matching End and follow each
 * WritePropertyName with exactly one value or scope, because the writer checks neither.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace CxMenuCli.Services {
    /// <summary>Minimal streaming JSON writer; avoids third-party dependencies.</summary>
    public class JsonWriter {

        private readonly StringBuilder _sb = new StringBuilder();
        /// <summary>
        /// One entry per open scope, true until the first member is written into it.
        /// </summary>
        private readonly Stack<bool> _firstInScope = new Stack<bool>();
        private int _indent;
        /// <summary>
        /// Set after a property name so the next value or scope skips the comma, newline and indent
        /// that WriteSeparatorIfNeeded would otherwise add.
        /// </summary>
        private bool _pendingPropertyName;

        public override string ToString() {
            return _sb.ToString();
        }

        public void BeginObject() {
            BeginScope('{');
        }

        public void EndObject() {
            EndScope('}');
        }

        public void BeginArray() {
            BeginScope('[');
        }

        public void EndArray() {
            EndScope(']');
        }

        private void BeginScope(char open) {
            WriteSeparatorIfNeeded();
            _sb.Append(open);
            _indent++;
            _firstInScope.Push(true);
        }

        private void EndScope(char close) {
            // An empty scope closes on the same line, as {} or []. A non-empty one puts the closer
            // on its own line at the outer indent, which is why _indent drops before WriteIndent.
            bool wasEmpty = _firstInScope.Pop();
            _indent--;
            if (!wasEmpty) {
                _sb.Append('\n');
                WriteIndent();
            }
            _sb.Append(close);
            MarkWritten();
        }

        public void WritePropertyName(string name) {
            WriteSeparatorIfNeeded();
            // The name is escaped the same way as string values and followed by a colon and one
            // space.
            _sb.Append('"').Append(Escape(name)).Append("\": ");
            _pendingPropertyName = true;
        }

        public void WriteValue(string value) {
            WriteSeparatorIfNeeded();
            // A null string becomes the literal null, not an empty string.
            if (value == null) {
                _sb.Append("null");
            } else {
                _sb.Append('"').Append(Escape(value)).Append('"');
            }
            MarkWritten();
        }

        public void WriteValue(bool value) {
            WriteSeparatorIfNeeded();
            _sb.Append(value ? "true" : "false");
            MarkWritten();
        }

        public void WriteValue(int value) {
            WriteSeparatorIfNeeded();
            _sb.Append(value.ToString(CultureInfo.InvariantCulture));
            MarkWritten();
        }

        public void WriteNull() {
            WriteSeparatorIfNeeded();
            _sb.Append("null");
            MarkWritten();
        }

        public void Property(string name, string value) {
            WritePropertyName(name);
            WriteValue(value);
        }

        public void Property(string name, bool value) {
            WritePropertyName(name);
            WriteValue(value);
        }

        public void Property(string name, int value) {
            WritePropertyName(name);
            WriteValue(value);
        }

        /// <summary>
        /// Inside a scope, the first member gets a newline and indent, and each later one a comma
        /// first. With no open scope, nothing is written. The pop and push mark the scope as no
        /// longer empty.
        /// </summary>
        private void WriteSeparatorIfNeeded() {
            if (_pendingPropertyName) {
                _pendingPropertyName = false;
                return;
            }
            if (_firstInScope.Count == 0) return;
            bool first = _firstInScope.Pop();
            if (!first) _sb.Append(',');
            _sb.Append('\n');
            WriteIndent();
            _firstInScope.Push(false);
        }

        private void MarkWritten() {
        }

        private void WriteIndent() {
            // Two spaces per nesting level.
            _sb.Append(' ', _indent * 2);
        }

        private static string Escape(string s) {
            var sb = new StringBuilder(s.Length);
            foreach (char c in s) {
                switch (c) {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 32) {
                            sb.Append("\\u").Append(((int)c).ToString("x4"));
                        } else {
                            sb.Append(c);
                        }
                        break;
                }
            }
            return sb.ToString();
        }
    }
}
