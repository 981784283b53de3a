/*
 * Builds content for reference articles. A Section is a headed list of content lines, and
 * ReferenceIndexTopics turns a set of topics into six generated index topics, one per chapter.
 * Each index links every topic whose categories match that chapter and carries fixed browsing
 * text.
 */
using System.Collections;
using System.Diagnostics.CodeAnalysis;

namespace codelanguage
{
    public sealed class Section : IEnumerable<ContentLine>
    {
        public string? Heading { get; set; }
        public List<ContentLine> Lines { get; set; } = new();

        public Section()
        {
        }

        public Section(string? heading, params ContentLine[] lines)
        {
            Heading = heading;
            Lines = lines.ToList();
        }

        /// <summary>
        /// Together with the IEnumerable implementation, this lets a Section be filled with
        /// collection-initializer braces.
        /// </summary>
        public void Add(ContentLine line)
        {
            Lines.Add(line);
        }

        public IEnumerator<ContentLine> GetEnumerator() => Lines.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => Lines.GetEnumerator();

        /// <summary>
        /// Lets a single ContentLine stand where a Section is expected; the new section has no
        /// heading.
        /// </summary>
        public static implicit operator Section(ContentLine line)
        {
            return new Section { Lines = new List<ContentLine> { line } };
        }
    }

    internal static class ReferenceIndexTopics
    {
        public static IEnumerable<ReferenceTopic> Create(IEnumerable<ReferenceTopic> source)
        {
            // The topics are copied into a list once because each of the six chapters scans them
            // again. As this is an iterator, the copy is made only when enumeration starts.
            var topics = source.ToList();
            var descriptors = new[]
            {
                ("types-index", "Types", "types", "Each built-in type, each declared type variable, and each registered type procedure has a separate article."),
                ("operators-index", "Operators", "operators", "Each operator, assignment form, output/input form, and parent-call form has a separate article."),
                ("controlflow-index", "Control flow", "controlflow", "Each control-flow statement and reserved control-flow word has a separate article."),
                ("variables-index", "Variables", "variables", "Variable declarations and each built-in variable have separate articles."),
                ("procedures-index", "Procedures", "procs", "Global procedures, type procedures, special proc values, and verbs have separate articles."),
                ("preprocessor-index", "Preprocessor", "preprocessor", "Each directive, pragma form, and compiler macro has a separate article.")
            };

            foreach (var (id, title, category, description) in descriptors)
            {
                // Three chapters take more than their own category: types adds typevars and
                // typeprocs, variables adds typevars, and procs adds typeprocs, verbs and
                // builtins. A topic tagged typevars therefore shows up in both the Types and
                // Variables indexes.
                var articleGroups = topics.Where(t => category switch
                {
                    "types" => t.Categories.Contains("types") || t.Categories.Contains("typevars") || t.Categories.Contains("typeprocs"),
                    "variables" => t.Categories.Contains("variables") || t.Categories.Contains("typevars"),
                    "procs" => t.Categories.Contains("procs") || t.Categories.Contains("typeprocs") || t.Categories.Contains("verbs") || t.Categories.Contains("builtins"),
                    _ => t.Categories.Contains(category)
                });
                // Ids differing only by letter case are kept once, first seen wins, and then
                // joined with commas. A chapter with no matching topics gets an empty SeeAlso.
                var links = articleGroups
                    .Select(t => t.Id)
                    .Distinct(StringComparer.OrdinalIgnoreCase);

                yield return new ReferenceTopic
                {
                    Id = id,
                    Title = title + " index",
                    Summary = description,
                    Categories = { category },
                    SeeAlso = string.Join(",", links),
                    Sections =
                    {
                        new Section("Browse individual articles", new ParagraphContentLine(description)),
                        new Section("Beginner example", new CodeContentLine("Search for a topic name, or choose a chapter and article in the contents pane.")),
                        new Section("Expert example", new CodeContentLine("Use Ctrl+F to search article titles, descriptions, syntax forms, and examples."))
                    }
                };
            }
        }
    }
}
