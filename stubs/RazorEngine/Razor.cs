// STAND-IN: RazorEngine.Razor (package RazorEngine). Parse renders a page template with a model.
// It understands the part of the Razor syntax the shipped page templates use: @Model.A.B and
// @item.A values (HTML-encoded; a null along the path gives nothing), @(...) around a value,
// @foreach (var x in ...) { ... }, @if (...) { ... } else { ... } with a value or !value as the
// condition (true for true, for a non-null object and for a non-empty text), @* comments *@,
// @@ for a plain @, and @inherits/@model/@using lines, which are dropped.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Reflection;
using System.Text;

namespace RazorEngine
{
    public static class Razor
    {
        public static string Parse<T>(string razorTemplate, T model, string cacheName)
        {
            var scope = new Dictionary<string, object> { { "Model", model } };
            var output = new StringBuilder();
            Render(razorTemplate, scope, output);
            return output.ToString();
        }

        private static void Render(string template, Dictionary<string, object> scope, StringBuilder output)
        {
            int i = 0;
            while (i < template.Length)
            {
                char c = template[i];
                if (c != '@' || i + 1 >= template.Length)
                {
                    output.Append(c);
                    i++;
                    continue;
                }

                char next = template[i + 1];
                if (next == '@')
                {
                    output.Append('@');
                    i += 2;
                }
                else if (next == '*')
                {
                    int end = template.IndexOf("*@", i + 2, StringComparison.Ordinal);
                    i = end < 0 ? template.Length : end + 2;
                }
                else if (next == '(')
                {
                    int close = MatchingClose(template, i + 1, '(', ')');
                    output.Append(Encode(Evaluate(template.Substring(i + 2, close - i - 2).Trim(), scope)));
                    i = close + 1;
                }
                else if (StartsWithKeyword(template, i + 1, "inherits") || StartsWithKeyword(template, i + 1, "model") || StartsWithKeyword(template, i + 1, "using"))
                {
                    int end = template.IndexOf('\n', i);
                    i = end < 0 ? template.Length : end + 1;
                }
                else if (StartsWithKeyword(template, i + 1, "foreach"))
                {
                    i = RenderForeach(template, i + 1 + "foreach".Length, scope, output);
                }
                else if (StartsWithKeyword(template, i + 1, "if"))
                {
                    i = RenderIf(template, i + 1 + "if".Length, scope, output);
                }
                else if (char.IsLetter(next) || next == '_')
                {
                    int end = i + 1;
                    while (end < template.Length)
                    {
                        if (char.IsLetterOrDigit(template[end]) || template[end] == '_')
                            end++;
                        else if (template[end] == '.' && end + 1 < template.Length && (char.IsLetter(template[end + 1]) || template[end + 1] == '_'))
                            end++;
                        else if (template[end] == '(' && end + 1 < template.Length && template[end + 1] == ')')
                            end += 2;
                        else
                            break;
                    }
                    output.Append(Encode(Evaluate(template.Substring(i + 1, end - i - 1), scope)));
                    i = end;
                }
                else
                {
                    output.Append(c);
                    i++;
                }
            }
        }

        private static int RenderForeach(string template, int i, Dictionary<string, object> scope, StringBuilder output)
        {
            int open = template.IndexOf('(', i);
            int close = MatchingClose(template, open, '(', ')');
            // "var name in expression"
            var header = template.Substring(open + 1, close - open - 1).Trim();
            var inIndex = header.IndexOf(" in ", StringComparison.Ordinal);
            var variable = header.Substring(0, inIndex).Trim().Split(' ');
            var name = variable[variable.Length - 1];
            var items = Evaluate(header.Substring(inIndex + 4).Trim(), scope) as IEnumerable;

            int bodyOpen = template.IndexOf('{', close);
            int bodyClose = MatchingClose(template, bodyOpen, '{', '}');
            var body = template.Substring(bodyOpen + 1, bodyClose - bodyOpen - 1);

            if (items != null)
            {
                foreach (var item in items)
                {
                    var inner = new Dictionary<string, object>(scope);
                    inner[name] = item;
                    Render(body, inner, output);
                }
            }
            return bodyClose + 1;
        }

        private static int RenderIf(string template, int i, Dictionary<string, object> scope, StringBuilder output)
        {
            int open = template.IndexOf('(', i);
            int close = MatchingClose(template, open, '(', ')');
            var condition = template.Substring(open + 1, close - open - 1).Trim();
            bool negate = condition.StartsWith("!", StringComparison.Ordinal);
            bool isTrue = IsTrue(Evaluate(negate ? condition.Substring(1).Trim() : condition, scope)) != negate;

            int bodyOpen = template.IndexOf('{', close);
            int bodyClose = MatchingClose(template, bodyOpen, '{', '}');
            if (isTrue)
                Render(template.Substring(bodyOpen + 1, bodyClose - bodyOpen - 1), scope, output);

            int after = bodyClose + 1;
            int j = after;
            while (j < template.Length && char.IsWhiteSpace(template[j]))
                j++;
            if (StartsWithKeyword(template, j, "else"))
            {
                int elseOpen = template.IndexOf('{', j);
                int elseClose = MatchingClose(template, elseOpen, '{', '}');
                if (!isTrue)
                    Render(template.Substring(elseOpen + 1, elseClose - elseOpen - 1), scope, output);
                after = elseClose + 1;
            }
            return after;
        }

        private static bool IsTrue(object value)
        {
            if (value is bool)
                return (bool)value;
            if (value is string)
                return ((string)value).Length > 0;
            return value != null;
        }

        private static object Evaluate(string expression, Dictionary<string, object> scope)
        {
            var parts = expression.Split('.');
            object value;
            if (!scope.TryGetValue(parts[0], out value))
                throw new InvalidOperationException("Unknown name in template: " + parts[0]);

            for (int p = 1; p < parts.Length && value != null; p++)
            {
                var member = parts[p];
                var type = value.GetType();
                if (member.EndsWith("()", StringComparison.Ordinal))
                {
                    var method = type.GetMethod(member.Substring(0, member.Length - 2), Type.EmptyTypes);
                    if (method == null)
                        throw new InvalidOperationException("Unknown method in template: " + member);
                    value = method.Invoke(value, null);
                    continue;
                }
                var property = type.GetProperty(member, BindingFlags.Public | BindingFlags.Instance);
                if (property != null)
                {
                    value = property.GetValue(value, null);
                    continue;
                }
                var field = type.GetField(member, BindingFlags.Public | BindingFlags.Instance);
                if (field == null)
                    throw new InvalidOperationException("Unknown member in template: " + member);
                value = field.GetValue(value);
            }
            return value;
        }

        private static string Encode(object value)
        {
            return value == null ? string.Empty : WebUtility.HtmlEncode(value.ToString());
        }

        private static bool StartsWithKeyword(string template, int i, string keyword)
        {
            if (string.CompareOrdinal(template, i, keyword, 0, keyword.Length) != 0)
                return false;
            int end = i + keyword.Length;
            return end >= template.Length || !(char.IsLetterOrDigit(template[end]) || template[end] == '_' || template[end] == '.');
        }

        private static int MatchingClose(string template, int open, char openChar, char closeChar)
        {
            int depth = 0;
            for (int k = open; k < template.Length; k++)
            {
                if (template[k] == openChar)
                    depth++;
                else if (template[k] == closeChar && --depth == 0)
                    return k;
            }
            throw new InvalidOperationException("Unbalanced '" + openChar + "' in template.");
        }
    }
}
