using System.Collections.Generic;

namespace CloudPanel.Modules.Company.Services
{
    // A Markdown document split into its YAML front matter and its body, with the body rendered.
    public class GenericMarkdown
    {
        public Dictionary<string, string> FrontMatter { get; set; }
        public string Markdown { get; set; }
        public string Html { get; set; }
    }
}
