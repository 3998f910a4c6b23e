/*
 * Re-indents a JSON string one character at a time. Outside string literals it breaks the line
 * after each opening bracket and comma and before each closing bracket. It indents four spaces per
 * nesting level and adds a space after each colon. Whitespace already in the input is copied
 * through as is.
 */
using System;
using System.Linq;
using System.Text;

internal class JsonHelper
{
    #region Формат строки Json
    private const string INDENT_STRING = "    ";

    public static string FormatJson(string str)
    {
        var indent = 0;
        var quoted = false;
        var sb = new StringBuilder();
        int id = 0;

        for (var i = 0; i < str.Length; i++)
        {
            var ch = str[i];
            switch (ch)
            {
                case '{':
                case '[':
                    sb.Append(ch);
                    if (!quoted)
                    {
                        sb.AppendLine();
                        // Pre-increment gives the new line the deeper level: the first '{' is
                        // followed by one four-space indent.
                        Enumerable.Range(0, ++indent).ForEach(item => sb.Append(INDENT_STRING));
                    }
                    break;
                case '}':
                case ']':
                    if (!quoted)
                    {
                        sb.AppendLine();
                        // Pre-decrement puts a closing bracket back at its opener's level. Input
                        // with more closers than openers drives indent below zero, and
                        // Enumerable.Range then throws.
                        Enumerable.Range(0, --indent).ForEach(item => sb.Append(INDENT_STRING));
                    }
                    sb.Append(ch);
                    break;
                case '"':
                    sb.Append(ch);
                    bool escaped = false;
                    var index = i;
                    // Counts the backslashes directly before the quote: an odd count means the
                    // quote is escaped and leaves quoted unchanged. For example, in \\" the two
                    // backslashes cancel, so the quote ends the string.
                    while (index > 0 && str[--index] == '\\')
                        escaped = !escaped;
                    if (!escaped)
                        quoted = !quoted;
                    break;
                case ',':
                    sb.Append(ch);
                    if (!quoted)
                    {
                        sb.AppendLine();
                        Enumerable.Range(0, indent).ForEach(item => sb.Append(INDENT_STRING));
                    }
                    break;
                case ':':
                    sb.Append(ch);
                    if (!quoted)
                        sb.Append(" ");
                    break;
                default:
                    sb.Append(ch);
                    break;
            }
        }

        return sb.ToString();
    }
    #endregion
}
