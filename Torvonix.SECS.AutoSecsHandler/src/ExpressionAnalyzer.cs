/*
 * Provides string helpers for recognising and evaluating call-shaped expressions such as
 * "name(args)". ProcessExpression trims its input and, when the text has that shape, hands it
 * whole to ExpressionAnalyzerParser along with the input node, parameters and variables. Any other
 * text is returned trimmed. GetParameters splits an argument list at top-level commas, and the
 * regex helpers use case-insensitive, culture-invariant matching.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Torvonix.Utilities;
using System.Text.RegularExpressions;
using Torvonix.SECS.AutoSecsHandler.PropertyGrid;

namespace Torvonix.SECS.AutoSecsHandler
{
    public static class ExpressionAnalyzer
    {
        public static string ProcessExpression(this string expression, XmlNode inputNode, EquipmentParameterCollection parameters, EquipmentVariableCollection variables)
        {
            if (expression == null)
                return expression;

            expression = expression.Trim();

            if (expression == "")
                return expression;

            // The pattern is an optional word, optional whitespace, then "(" through a ")" that
            // ends the text. "Add(1, 2)" matches with groups "Add" and "1, 2", while "abc" doesn't
            // match and is returned unchanged.
            GroupCollection matches = GetMatches(expression, "^(\\w*)\\s*\\((.*)\\)$", 2);

            if (matches != null)
            {
                ExpressionAnalyzerParser parser = new ExpressionAnalyzerParser();
                parser.InputNode = inputNode;
                parser.InternalParameters = parameters;
                parser.InternalVariables = variables;

                return parser.Process(expression);
            }
            else
                return expression;
        }

        public static bool IsExpression(string expression)
        {
            // Uses the same pattern on the trimmed text, so it agrees with the test in
            // ProcessExpression.
            return (!String.IsNullOrEmpty(expression) && expression.Trim().Matches("^(\\w*)\\s*\\((.*)\\)$"));
        }

        public static bool Matches(this string str, string regEx)
        {
            Regex rGx = new Regex(regEx, RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace | RegexOptions.CultureInvariant);
            MatchCollection matches = rGx.Matches(str);

            // Requires exactly one match.
            return (matches != null && matches.Count == 1);
        }

        /// <summary>
        /// Splits only at commas outside parentheses, so "a, f(b,c), d" gives ["a", "f(b,c)", "d"].
        /// A comma right after a backslash, or at index 0, doesn't split, and the backslash is
        /// kept. A trailing comma adds no empty last item, so "a," gives ["a"].
        /// </summary>
        public static List<String> GetParameters(this string str, int? expectedCount = null)
        {
            List<String> parameters = new List<string>();
            int parenthesisCount = 0;
            int commaIndex = 0;

            for (int i = 0; i < str.Length; i++)
            {
                switch (str[i])
                {
                    case '(': 
                        parenthesisCount++; 
                        break;
                    case ')': 
                        parenthesisCount--; 
                        break;
                    case ',':
                        if (parenthesisCount == 0)
                        {
                            if (i == 0 || str[i - 1] == '\\')
                                break;

                            parameters.Add(str.Substring(commaIndex, i - commaIndex).Trim());
                            commaIndex = i + 1;
                        }
                        break;
                }
            }
            
            if (commaIndex < str.Length)
                parameters.Add(str.Substring(commaIndex, str.Length - commaIndex).Trim());

            // && binds before ||, so with no expected count any non-empty list is returned.
            // Otherwise the count must equal expectedCount; an empty string with expectedCount 0
            // returns an empty list.
            if (expectedCount == null && parameters.Count > 0 || parameters.Count == expectedCount)
                return parameters;
            else
                return null;
        }

        public static GroupCollection GetMatches(this string str, string regExpression, int expectedResults)
        {
            Regex rGx = new Regex(regExpression, RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace | RegexOptions.CultureInvariant);
            MatchCollection matches = rGx.Matches(str);

            // The group count includes group 0, hence expectedResults + 1.
            if (matches.Count == 1 && matches[0].Groups.Count == expectedResults + 1)
            {
                return matches[0].Groups;
            }
            else
                return null;
        }

        public static bool IsEqual(this string str, string compare)
        {
            if (compare == null)
                return false;

            // Case-insensitive and culture-invariant comparison; a null compare is never equal.
            return String.Compare(str, compare, StringComparison.InvariantCultureIgnoreCase) == 0;
        }
    }
}
