// Stand-in for Microsoft.Reporting.WebForms (ReportViewer's LocalReport): renders the parameters and the data set rows, with the fields the .rdlc names, as a plain PDF; the .rdlc path is read as Windows reads it ("\" separates folders).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace Microsoft.Reporting.WebForms
{
    public class ReportParameter
    {
        public ReportParameter(string name, string value, bool visible)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }

        public string Value { get; }
    }

    public class ReportDataSource
    {
        public ReportDataSource(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }

        public object Value { get; }
    }

    public class LocalReport : IDisposable
    {
        private const int LinesPerPage = 60;
        private readonly List<ReportParameter> parameters = new List<ReportParameter>();

        public string ReportPath { get; set; }

        public IList<ReportDataSource> DataSources { get; } = new List<ReportDataSource>();

        public void SetParameters(IEnumerable<ReportParameter> values)
        {
            foreach (var value in values)
            {
                parameters.RemoveAll(x => x.Name == value.Name);
                parameters.Add(value);
            }
        }

        public byte[] Render(string format)
        {
            var definition = XDocument.Load(ReportPath.Replace('\\', Path.DirectorySeparatorChar));
            var lines = parameters.Select(x => x.Name + ": " + x.Value).ToList();
            foreach (var source in DataSources)
            {
                var fields = definition.Descendants().Where(x => x.Name.LocalName == "DataSet" && (string)x.Attribute("Name") == source.Name)
                    .Descendants().Where(x => x.Name.LocalName == "DataField").Select(x => x.Value).ToList();
                lines.Add(string.Empty);
                lines.Add(string.Join(" | ", fields));
                foreach (var row in (IEnumerable)source.Value)
                {
                    lines.Add(string.Join(" | ", fields.Select(f => Convert.ToString(row.GetType().GetProperty(f).GetValue(row), CultureInfo.CurrentCulture))));
                }
            }
            return Pdf(lines);
        }

        private static byte[] Pdf(List<string> lines)
        {
            var objects = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>", null, "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>" };
            var pages = new List<string>();
            for (int first = 0; first == 0 || first < lines.Count; first += LinesPerPage)
            {
                var text = new StringBuilder("BT /F1 9 Tf 40 800 Td 12 TL");
                foreach (var line in lines.Skip(first).Take(LinesPerPage))
                {
                    text.Append(" (" + line.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)") + ") '");
                }
                text.Append(" ET");
                objects.Add("<< /Length " + text.Length + " >>\nstream\n" + text + "\nendstream");
                objects.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 3 0 R >> >> /Contents " + objects.Count + " 0 R >>");
                pages.Add(objects.Count + " 0 R");
            }
            objects[1] = "<< /Type /Pages /Kids [" + string.Join(" ", pages) + "] /Count " + pages.Count + " >>";

            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Count; i++)
            {
                offsets.Add(pdf.Length);
                pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
            }
            int xref = pdf.Length;
            pdf.Append("xref\n0 ").Append(objects.Count + 1).Append("\n0000000000 65535 f \n");
            foreach (var offset in offsets)
            {
                pdf.Append(offset.ToString("D10")).Append(" 00000 n \n");
            }
            pdf.Append("trailer\n<< /Size ").Append(objects.Count + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            return Encoding.GetEncoding("ISO-8859-1").GetBytes(pdf.ToString());
        }

        // Nothing is held between renders.
        public void Dispose()
        {
        }
    }
}
