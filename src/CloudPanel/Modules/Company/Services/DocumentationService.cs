using Markdig;

namespace CloudPanel.Modules.Company.Services
{
    public class DocumentationService
    {
        private static readonly MarkdownPipeline pipeline = new MarkdownPipelineBuilder().UseYamlFrontMatter().UseAdvancedExtensions().Build();

        // Markdown (its YAML front matter left out) to HTML.
        public string RenderHtml(string markdown)
        {
            return Markdown.ToHtml(markdown, pipeline);
        }
    }
}
