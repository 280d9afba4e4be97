// Stand-in for Nancy.ViewEngines.Razor: the base class of a compiled .cshtml view.
using System;
using System.Text;
using System.Web;

namespace Nancy.ViewEngines.Razor
{
    public abstract class NancyRazorViewBase
    {
        private readonly StringBuilder output = new StringBuilder();

        public dynamic Model { get; set; }

        public dynamic ViewBag { get; set; }

        public HtmlHelpers Html { get; } = new HtmlHelpers();

        public abstract void Execute();

        public void WriteLiteral(object value)
        {
            output.Append(value);
        }

        public void Write(object value)
        {
            var html = value as IHtmlString;
            output.Append(html != null ? html.ToHtmlString() : HttpUtility.HtmlEncode(value));
        }

        public void WriteAttribute(string name, Tuple<string, int> prefix, Tuple<string, int> suffix, params AttributeValue[] values)
        {
            var wrote = false;
            foreach (var part in values)
            {
                if (part.Value == null || false.Equals(part.Value))
                {
                    continue;
                }
                WriteLiteral(wrote ? part.Prefix : prefix.Item1);
                var value = true.Equals(part.Value) ? name : part.Value;
                if (part.Literal)
                {
                    WriteLiteral(value);
                }
                else
                {
                    Write(value);
                }
                wrote = true;
            }
            if (wrote || values.Length == 0)
            {
                WriteLiteral((wrote ? "" : prefix.Item1) + suffix.Item1);
            }
        }

        public override string ToString()
        {
            return output.ToString();
        }
    }

    public class HtmlHelpers
    {
        public IHtmlString Raw(string text)
        {
            return new HtmlString(text);
        }
    }

    public class AttributeValue
    {
        public string Prefix;
        public object Value;
        public bool Literal;

        public static implicit operator AttributeValue(Tuple<Tuple<string, int>, Tuple<object, int>, bool> part)
        {
            return new AttributeValue { Prefix = part.Item1.Item1, Value = part.Item2.Item1, Literal = part.Item3 };
        }

        public static implicit operator AttributeValue(Tuple<Tuple<string, int>, Tuple<string, int>, bool> part)
        {
            return new AttributeValue { Prefix = part.Item1.Item1, Value = part.Item2.Item1, Literal = part.Item3 };
        }
    }
}
