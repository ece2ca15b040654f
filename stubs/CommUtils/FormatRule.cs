// Replacement for the maker's CommUtils library (not to be had): format strings of special
// data types, parsed into rules. The syntax is this replacement's own, worked out from how
// 002_DCTDomain (DriveCommunication.FindCorrectAttributeValue) uses the rules: each rule may
// link conversion pair tables, one text and format strings that must be loaded from the drive.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace CommUtils
{
    /// <summary>
    /// One field of a format string: which part of the value it shows and the drive data it
    /// links to. See FormatRuleManager for the syntax.
    /// </summary>
    public class FormatRule
    {
        internal enum SelectorKind
        {
            None,
            Value,
            MemberIndex,
            MemberName
        }

        #region Fields
        private SelectorKind m_selector = SelectorKind.None;
        private string m_memberName = string.Empty;
        private int m_memberIndex;
        private int m_padding;
        private readonly List<int[]> m_convPairLinks = new List<int[]>();
        private int[] m_textLink;
        private readonly List<int[]> m_formatLinks = new List<int[]>();
        #endregion

        internal FormatRule()
        {
        }

        #region Properties
        public int ConvPairLinkAmount
        {
            get { return m_convPairLinks.Count; }
        }

        public int FormatLinkAmount
        {
            get { return m_formatLinks.Count; }
        }

        internal SelectorKind Selector
        {
            get { return m_selector; }
        }

        internal string MemberName
        {
            get { return m_memberName; }
        }

        /// <summary>
        /// 1-based member number.
        /// </summary>
        internal int MemberIndex
        {
            get { return m_memberIndex; }
        }

        /// <summary>
        /// Digits an integer is zero-padded to; 0 for none.
        /// </summary>
        internal int Padding
        {
            get { return m_padding; }
        }
        #endregion

        #region Public methods
        /// <summary>
        /// Conversion pair link number index (1-based): its module and table. False, with the
        /// arguments unchanged, for a number out of range.
        /// </summary>
        public bool GetConvPairLink(int index, ref int module, ref int table)
        {
            if (index < 1 || index > m_convPairLinks.Count)
                return false;
            module = m_convPairLinks[index - 1][0];
            table = m_convPairLinks[index - 1][1];
            return true;
        }

        /// <summary>
        /// The text link's module, table and row; false when the rule has none.
        /// </summary>
        public bool GetTextLink(ref int module, ref int table, ref int row)
        {
            if (m_textLink == null)
                return false;
            module = m_textLink[0];
            table = m_textLink[1];
            row = m_textLink[2];
            return true;
        }

        /// <summary>
        /// Format link number index (1-based): the module, table and row of its format string.
        /// False, with the arguments unchanged, for a number out of range.
        /// </summary>
        public bool GetFormatLink(int index, ref int module, ref int table, ref int row)
        {
            if (index < 1 || index > m_formatLinks.Count)
                return false;
            module = m_formatLinks[index - 1][0];
            table = m_formatLinks[index - 1][1];
            row = m_formatLinks[index - 1][2];
            return true;
        }
        #endregion

        #region Parsing
        /// <summary>
        /// Parses the text between the braces of a field.
        /// </summary>
        internal static FormatRule Parse(string field)
        {
            FormatRule rule = new FormatRule();
            string[] parts = field.Split('|');
            string selector = parts[0].Trim();
            int number;
            if (selector.Length == 0)
            {
                rule.m_selector = SelectorKind.None;
            }
            else if (selector == "$")
            {
                rule.m_selector = SelectorKind.Value;
            }
            else if (int.TryParse(selector, NumberStyles.None, CultureInfo.InvariantCulture, out number))
            {
                if (number < 1)
                    throw new FormatException("Member numbers start at 1: {" + field + "}.");
                rule.m_selector = SelectorKind.MemberIndex;
                rule.m_memberIndex = number;
            }
            else
            {
                rule.m_selector = SelectorKind.MemberName;
                rule.m_memberName = selector;
            }

            for (int i = 1; i < parts.Length; i++)
            {
                string option = parts[i].Trim();
                int equals = option.IndexOf('=');
                if (equals != 1)
                    throw new FormatException("Unknown option \"" + option + "\" in {" + field + "}.");
                string argument = option.Substring(2);
                switch (char.ToUpperInvariant(option[0]))
                {
                    case 'C':
                        rule.m_convPairLinks.Add(ParseNumbers(argument, 2, field));
                        break;
                    case 'T':
                        if (rule.m_textLink != null)
                            throw new FormatException("More than one text link in {" + field + "}.");
                        rule.m_textLink = ParseNumbers(argument, 3, field);
                        break;
                    case 'F':
                        rule.m_formatLinks.Add(ParseNumbers(argument, 3, field));
                        break;
                    case 'P':
                        rule.m_padding = ParseNumbers(argument, 1, field)[0];
                        break;
                    default:
                        throw new FormatException("Unknown option \"" + option + "\" in {" + field + "}.");
                }
            }
            return rule;
        }

        private static int[] ParseNumbers(string text, int count, string field)
        {
            string[] parts = text.Split('/');
            if (parts.Length != count)
                throw new FormatException("\"" + text + "\" in {" + field + "} needs " + count + " numbers separated by '/'.");
            int[] numbers = new int[count];
            for (int i = 0; i < count; i++)
            {
                if (!int.TryParse(parts[i].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out numbers[i]))
                    throw new FormatException("\"" + parts[i] + "\" in {" + field + "} is not a number.");
            }
            return numbers;
        }
        #endregion

        #region Formatting
        /// <summary>
        /// The conversion pair text of an integer value from the first linked table that has it,
        /// or null.
        /// </summary>
        internal string GetConvPairText(SpecialDataTypeFormatManager manager, long value)
        {
            if (manager == null || value < int.MinValue || value > int.MaxValue)
                return null;
            foreach (int[] link in m_convPairLinks)
            {
                string text = manager.GetConvPairText(link[0], link[1], (int)value);
                if (text != null)
                    return text;
            }
            return null;
        }

        /// <summary>
        /// The first linked format string that is loaded and not empty, or null.
        /// </summary>
        internal string GetFormatString(SpecialDataTypeFormatManager manager)
        {
            if (manager == null)
                return null;
            foreach (int[] link in m_formatLinks)
            {
                string format = manager.GetFormatterString(link[0], link[1], link[2]);
                if (!string.IsNullOrEmpty(format))
                    return format;
            }
            return null;
        }

        /// <summary>
        /// The linked text, empty when it is not loaded.
        /// </summary>
        internal string GetText(SpecialDataTypeFormatManager manager)
        {
            if (m_textLink == null || manager == null)
                return string.Empty;
            return manager.GetFormatterText(m_textLink[0], m_textLink[1], m_textLink[2]) ?? string.Empty;
        }
        #endregion
    }

    /// <summary>
    /// Parses a format string into rules.
    /// <para>Syntax: literal text with fields in braces; "{{" and "}}" are literal braces, and a
    /// "{" without a closing "}" is literal text. A field is a selector followed by options,
    /// separated by '|':</para>
    /// <list type="bullet">
    /// <item>selector: a member name or a 1-based member number of the special type; "$" for
    /// the whole value; empty for no value (a field showing only its text link).</item>
    /// <item>C=module/table: conversion pair link. An integer value is shown as its text in the
    /// first linked table that has it.</item>
    /// <item>T=module/table/row: text link (at most one): the text is shown after the value,
    /// separated by a space, or alone when the selector is empty.</item>
    /// <item>F=module/table/row: format link. The value is shown with the first linked format
    /// string that is loaded; "$" in it is the value itself.</item>
    /// <item>P=n: an integer is zero-padded to n digits.</item>
    /// </list>
    /// <para>Without links a value is shown as text: a plain type by IECTypeConverter, an array
    /// as its elements separated by ", ", a special type with its own format string or, when it
    /// has none, its members separated by spaces.</para>
    /// <para>Example for a date type with members Day, Month, Year:
    /// "{Day|P=2}.{Month|P=2}.{Year}"; for a state: "{State|C=4/300} {|T=4/440/3}".</para>
    /// </summary>
    public class FormatRuleManager
    {
        #region Fields
        private SpecialDataTypeFormatManager m_manager;
        private readonly List<FormatRule> m_rules = new List<FormatRule>();
        /// <summary>
        /// The format string in order: literal strings and rules.
        /// </summary>
        private readonly List<object> m_parts = new List<object>();
        #endregion

        public FormatRuleManager(SpecialDataTypeFormatManager manager, string formatString)
        {
            m_manager = manager;
            Parse(formatString ?? string.Empty);
        }

        public IEnumerable<FormatRule> Rules
        {
            get { return m_rules; }
        }

        #region Parsing
        private void Parse(string format)
        {
            StringBuilder literal = new StringBuilder();
            int i = 0;
            while (i < format.Length)
            {
                char c = format[i];
                if (c == '{' && i + 1 < format.Length && format[i + 1] == '{')
                {
                    literal.Append('{');
                    i += 2;
                }
                else if (c == '}' && i + 1 < format.Length && format[i + 1] == '}')
                {
                    literal.Append('}');
                    i += 2;
                }
                else if (c == '{')
                {
                    int end = format.IndexOf('}', i + 1);
                    if (end < 0)
                    {
                        literal.Append(format, i, format.Length - i);
                        break;
                    }
                    if (literal.Length > 0)
                    {
                        m_parts.Add(literal.ToString());
                        literal.Length = 0;
                    }
                    FormatRule rule = FormatRule.Parse(format.Substring(i + 1, end - i - 1));
                    m_rules.Add(rule);
                    m_parts.Add(rule);
                    i = end + 1;
                }
                else
                {
                    literal.Append(c);
                    i++;
                }
            }
            if (literal.Length > 0)
                m_parts.Add(literal.ToString());
        }
        #endregion

        #region Formatting
        /// <summary>
        /// A part of a value to be shown: type, element count and where its bytes start.
        /// </summary>
        private struct ValuePart
        {
            public byte[] Raw;
            public int Offset;
            public int Type;
            public int TableSize;
            public SpecialDataTypeFormatInfo Info;
        }

        /// <summary>
        /// Shows a special type value (raw, little-endian) with this format string; an empty format
        /// string gives the type's default rendering.
        /// </summary>
        internal static string Format(SpecialDataTypeFormatInfo info, byte[] raw, string format)
        {
            ValuePart value = new ValuePart();
            value.Raw = raw;
            value.Offset = 0;
            value.Type = info.IECType;
            value.TableSize = 0;
            value.Info = info;
            return FormatWith(info.Manager, format, value, 0);
        }

        private static string FormatWith(SpecialDataTypeFormatManager manager, string format, ValuePart value, int depth)
        {
            if (depth > SpecialDataTypeFormatManager.MaxNesting)
                throw new FormatException("Format strings nest deeper than " + SpecialDataTypeFormatManager.MaxNesting + " levels.");
            if (string.IsNullOrEmpty(format))
                return DefaultText(manager, value, 0, depth);
            FormatRuleManager rules = new FormatRuleManager(manager, format);
            StringBuilder text = new StringBuilder();
            foreach (object part in rules.m_parts)
            {
                FormatRule rule = part as FormatRule;
                if (rule == null)
                    text.Append((string)part);
                else
                    text.Append(FieldText(manager, rule, value, depth));
            }
            return text.ToString();
        }

        private static string FieldText(SpecialDataTypeFormatManager manager, FormatRule rule, ValuePart value, int depth)
        {
            string linkedText = rule.GetText(manager);
            if (rule.Selector == FormatRule.SelectorKind.None)
                return linkedText;

            ValuePart part = rule.Selector == FormatRule.SelectorKind.Value ? value : SelectMember(manager, rule, value, depth);
            string text = null;
            if (rule.ConvPairLinkAmount > 0)
            {
                long number;
                if (TryGetInteger(part, out number))
                    text = rule.GetConvPairText(manager, number);
            }
            if (text == null && rule.FormatLinkAmount > 0)
            {
                string format = rule.GetFormatString(manager);
                if (format != null)
                    text = FormatWith(manager, format, part, depth + 1);
            }
            if (text == null)
                text = DefaultText(manager, part, rule.Padding, depth);
            if (linkedText.Length > 0)
                text += " " + linkedText;
            return text;
        }

        private static ValuePart SelectMember(SpecialDataTypeFormatManager manager, FormatRule rule, ValuePart value, int depth)
        {
            if (value.Info == null)
                throw new FormatException("A value of IEC type " + value.Type + " has no members.");
            List<TypeMemberInfo> members = value.Info.MemberList;
            TypeMemberInfo member = null;
            if (rule.Selector == FormatRule.SelectorKind.MemberIndex)
            {
                if (rule.MemberIndex <= members.Count)
                    member = members[rule.MemberIndex - 1];
            }
            else
            {
                member = members.Find(delegate(TypeMemberInfo m) { return string.Equals(m.MemberName, rule.MemberName, StringComparison.OrdinalIgnoreCase); });
            }
            if (member == null)
            {
                string name = rule.Selector == FormatRule.SelectorKind.MemberIndex ? rule.MemberIndex.ToString() : rule.MemberName;
                throw new FormatException("IEC type " + value.Type + " has no member " + name + ".");
            }
            return MemberPart(manager, value, member, depth);
        }

        private static ValuePart MemberPart(SpecialDataTypeFormatManager manager, ValuePart value, TypeMemberInfo member, int depth)
        {
            ValuePart part = new ValuePart();
            part.Raw = value.Raw;
            part.Offset = value.Offset + member.Offset;
            part.Type = member.Type;
            part.TableSize = member.TableSize;
            if (new IECTypeConverter().IsSpecialType(member.Type))
            {
                part.Info = manager == null ? null : manager.GetSpecialDataTypeFormatInformation(member.Type);
                if (part.Info == null)
                    throw new FormatException("Member " + member.MemberName + " has the unknown special type " + member.Type + ".");
            }
            return part;
        }

        /// <summary>
        /// The text of a value without links.
        /// </summary>
        private static string DefaultText(SpecialDataTypeFormatManager manager, ValuePart value, int padding, int depth)
        {
            if (depth > SpecialDataTypeFormatManager.MaxNesting)
                throw new FormatException("Special types nest deeper than " + SpecialDataTypeFormatManager.MaxNesting + " levels.");
            IECTypeConverter converter = new IECTypeConverter();
            int elementSize = SpecialDataTypeFormatInfo.GetElementSize(value.Type, manager, depth);
            if (value.Type == (int)IECDataTypes.STRING)
                return ElementText(converter, value, value.Offset, Math.Max(1, value.TableSize), padding);

            int count = Math.Max(1, value.TableSize);
            List<string> texts = new List<string>();
            for (int i = 0; i < count; i++)
            {
                int offset = value.Offset + i * elementSize;
                if (value.Info != null)
                {
                    ValuePart element = value;
                    element.Offset = offset;
                    element.TableSize = 0;
                    texts.Add(SpecialText(manager, element, depth));
                }
                else
                {
                    texts.Add(ElementText(converter, value, offset, elementSize, padding));
                }
            }
            return string.Join(", ", texts.ToArray());
        }

        private static string SpecialText(SpecialDataTypeFormatManager manager, ValuePart value, int depth)
        {
            if (!string.IsNullOrEmpty(value.Info.FormatString))
                return FormatWith(manager, value.Info.FormatString, value, depth + 1);
            List<string> texts = new List<string>();
            foreach (TypeMemberInfo member in value.Info.MemberList)
                texts.Add(DefaultText(manager, MemberPart(manager, value, member, depth), 0, depth + 1));
            return string.Join(" ", texts.ToArray());
        }

        private static string ElementText(IECTypeConverter converter, ValuePart value, int offset, int size, int padding)
        {
            string text = string.Empty;
            if (size <= 0 || !converter.ConvertToType(value.Raw, offset, size, value.Type, ref text))
                throw new FormatException("Cannot decode IEC type " + value.Type + " at byte " + offset + ".");
            return Pad(text, padding);
        }

        private static string Pad(string text, int padding)
        {
            if (padding <= 0 || text.Length == 0)
                return text;
            bool negative = text[0] == '-';
            string digits = negative ? text.Substring(1) : text;
            foreach (char c in digits)
            {
                if (c < '0' || c > '9')
                    return text;
            }
            return (negative ? "-" : string.Empty) + digits.PadLeft(padding, '0');
        }

        private static bool TryGetInteger(ValuePart value, out long number)
        {
            number = 0;
            if (value.Info != null || value.TableSize > 1)
                return false;
            switch (value.Type)
            {
                case 1: case 2: case 3: case 4: case 5: case 6: case 7: case 10: case 16:
                    break;
                default:
                    return false;
            }
            IECTypeConverter converter = new IECTypeConverter();
            string text = string.Empty;
            if (!converter.ConvertToType(value.Raw, value.Offset, converter.GetIECSize(value.Type), value.Type, ref text))
                return false;
            return long.TryParse(text, NumberStyles.Integer, CultureInfo.CurrentCulture, out number);
        }
        #endregion
    }
}
