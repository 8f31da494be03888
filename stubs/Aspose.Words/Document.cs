// Stand-in for the Aspose.Words document library, which is not used here (paid licence). It holds
// only what the service calls: it reads the body text of a .docx file into sections, paragraphs
// and runs, replaces matches across runs through a callback, and draws a page's text as a TIFF.
namespace Aspose.Words
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.Drawing.Text;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Xml;
    using Aspose.Words.Saving;

    public enum NodeType { Document, Section, HeaderFooter, Paragraph, Run, Shape }

    public enum SaveFormat { Tiff }

    public enum HeaderFooterType { HeaderEven, HeaderPrimary, HeaderFirst }

    public enum ReplaceAction { Skip }

    public abstract class Node
    {
        private readonly DocumentBase document;

        protected Node(DocumentBase document)
        {
            this.document = document;
        }

        public abstract NodeType NodeType { get; }

        public CompositeNode ParentNode { get; internal set; }

        public DocumentBase Document
        {
            get { return document ?? this as DocumentBase; }
        }

        public Node NextSibling
        {
            get
            {
                if (ParentNode == null)
                {
                    return null;
                }
                int index = ParentNode.Children.IndexOf(this) + 1;
                return index < ParentNode.Children.Count ? ParentNode.Children[index] : null;
            }
        }

        public virtual string GetText()
        {
            return "";
        }

        public virtual Node Clone(bool isCloneChildren)
        {
            Node copy = (Node)MemberwiseClone();
            copy.ParentNode = null;
            return copy;
        }

        public void Remove()
        {
            if (ParentNode != null)
            {
                ParentNode.Children.Remove(this);
                ParentNode = null;
            }
        }
    }

    public abstract class CompositeNode : Node
    {
        internal List<Node> Children = new List<Node>();

        protected CompositeNode(DocumentBase document) : base(document)
        {
        }

        public Node AppendChild(Node node)
        {
            return Insert(node, Children.Count);
        }

        public Node InsertAfter(Node node, Node refNode)
        {
            return Insert(node, Children.IndexOf(refNode) + 1);
        }

        internal Node Insert(Node node, int index)
        {
            node.Remove();
            node.ParentNode = this;
            Children.Insert(Math.Min(index, Children.Count), node);
            return node;
        }

        public override string GetText()
        {
            return string.Concat(Children.Select(child => child.GetText()));
        }

        public override Node Clone(bool isCloneChildren)
        {
            CompositeNode copy = (CompositeNode)base.Clone(isCloneChildren);
            copy.Children = new List<Node>();
            if (isCloneChildren)
            {
                foreach (Node child in Children)
                {
                    copy.AppendChild(child.Clone(true));
                }
            }
            return copy;
        }

        internal IEnumerable<Paragraph> Paragraphs()
        {
            foreach (Node child in Children)
            {
                if (child is Paragraph)
                {
                    yield return (Paragraph)child;
                }
                else if (child is CompositeNode)
                {
                    foreach (Paragraph paragraph in ((CompositeNode)child).Paragraphs())
                    {
                        yield return paragraph;
                    }
                }
            }
        }
    }

    public abstract class DocumentBase : CompositeNode
    {
        protected DocumentBase() : base(null)
        {
        }
    }

    public class Run : Node
    {
        public Run(DocumentBase doc, string text) : base(doc)
        {
            Text = text;
        }

        public override NodeType NodeType { get { return NodeType.Run; } }

        public string Text { get; set; }

        public override string GetText()
        {
            return Text;
        }
    }

    public class Paragraph : CompositeNode
    {
        public Paragraph(DocumentBase doc) : base(doc)
        {
        }

        public override NodeType NodeType { get { return NodeType.Paragraph; } }

        public override string GetText()
        {
            return base.GetText() + "\r";
        }
    }

    public class HeaderFooter : CompositeNode
    {
        public HeaderFooter(DocumentBase doc, HeaderFooterType headerFooterType) : base(doc)
        {
            HeaderFooterType = headerFooterType;
        }

        public override NodeType NodeType { get { return NodeType.HeaderFooter; } }

        public HeaderFooterType HeaderFooterType { get; private set; }
    }

    public class HeaderFooterCollection
    {
        private readonly Section section;

        internal HeaderFooterCollection(Section section)
        {
            this.section = section;
        }

        public HeaderFooter this[HeaderFooterType headerFooterType]
        {
            get { return section.Children.OfType<HeaderFooter>().FirstOrDefault(header => header.HeaderFooterType == headerFooterType); }
        }

        public void Add(HeaderFooter header)
        {
            section.AppendChild(header);
        }
    }

    public class Section : CompositeNode
    {
        public Section(DocumentBase doc) : base(doc)
        {
        }

        public override NodeType NodeType { get { return NodeType.Section; } }

        public HeaderFooterCollection HeadersFooters
        {
            get { return new HeaderFooterCollection(this); }
        }
    }

    public interface IReplacingCallback
    {
        ReplaceAction Replacing(ReplacingArgs args);
    }

    public class ReplacingArgs
    {
        internal ReplacingArgs(Node matchNode, int matchOffset, Match match)
        {
            MatchNode = matchNode;
            MatchOffset = matchOffset;
            Match = match;
        }

        public Node MatchNode { get; private set; }

        public int MatchOffset { get; private set; }

        public Match Match { get; private set; }
    }

    public class Range
    {
        private readonly CompositeNode node;

        internal Range(CompositeNode node)
        {
            this.node = node;
        }

        /// <summary>
        /// Finds the matches in each paragraph's text, which may cross runs, and hands each to the
        /// callback from the last to the first, so that the callback's changes to the runs leave the
        /// offsets of the earlier matches in place.
        /// </summary>
        public int Replace(Regex pattern, IReplacingCallback handler, bool isForward)
        {
            int count = 0;
            foreach (Paragraph paragraph in node.Paragraphs().ToList())
            {
                string text = string.Concat(paragraph.Children.OfType<Run>().Select(run => run.Text));
                // isForward is ignored: matches always reach the callback from the last to the
                // first, whereas Aspose.Words goes through them in the direction that argument
                // asks for.
                foreach (Match match in pattern.Matches(text).Cast<Match>().Reverse())
                {
                    if (match.Length == 0)
                    {
                        continue;
                    }
                    int start = 0;
                    foreach (Run run in paragraph.Children.OfType<Run>().ToList())
                    {
                        if (match.Index < start + run.Text.Length)
                        {
                            // The action the callback returns is dropped and this stub replaces
                            // nothing itself; in Aspose.Words the returned action decides whether
                            // the match is replaced, skipped or the search stops.
                            handler.Replacing(new ReplacingArgs(run, match.Index - start, match));
                            count++;
                            break;
                        }
                        start += run.Text.Length;
                    }
                }
            }
            return count;
        }
    }

    public class DocumentBuilder
    {
        private readonly Document document;
        private Node currentNode;

        public DocumentBuilder(Document doc)
        {
            document = doc;
        }

        public void MoveTo(Node node)
        {
            currentNode = node;
        }

        /// <summary>
        /// Inserts the text as a new run in front of the node that MoveTo chose.
        /// </summary>
        public void Write(string text)
        {
            CompositeNode parent = currentNode.ParentNode;
            parent.Insert(new Run(document, text), parent.Children.IndexOf(currentNode));
        }
    }

    public class Document : DocumentBase
    {
        private const string WordNamespace = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        private const int LinesPerPage = 48;
        private const int CharactersPerLine = 72;

        /// <summary>
        /// Reads the body of a .docx file: one section, its paragraphs and their text runs. A file
        /// that is no .docx throws.
        /// </summary>
        public Document(string fileName)
        {
            XmlDocument xml = new XmlDocument();
            xml.XmlResolver = null;
            using (ZipArchive archive = ZipFile.OpenRead(fileName))
            {
                ZipArchiveEntry entry = archive.GetEntry("word/document.xml");
                if (entry == null)
                {
                    throw new InvalidDataException("The file has no Word document body.");
                }
                using (Stream stream = entry.Open())
                {
                    xml.Load(stream);
                }
            }
            XmlNamespaceManager names = new XmlNamespaceManager(xml.NameTable);
            names.AddNamespace("w", WordNamespace);
            Section section = new Section(this);
            AppendChild(section);
            // Only paragraphs are taken, each placed straight under the one section and holding
            // plain-text runs, so tables, headers, footers, shapes and formatting are lost;
            // Aspose.Words loads all of these into its node tree.
            foreach (XmlNode p in xml.SelectNodes("//w:body//w:p", names))
            {
                Paragraph paragraph = new Paragraph(this);
                section.AppendChild(paragraph);
                foreach (XmlNode r in p.SelectNodes("w:r|w:hyperlink/w:r|w:ins/w:r", names))
                {
                    StringBuilder text = new StringBuilder();
                    foreach (XmlNode part in r.ChildNodes)
                    {
                        if (part.NamespaceURI != WordNamespace)
                        {
                            continue;
                        }
                        switch (part.LocalName)
                        {
                            case "t": text.Append(part.InnerText); break;
                            case "tab": text.Append('\t'); break;
                            case "br":
                            case "cr": text.Append('\n'); break;
                        }
                    }
                    paragraph.AppendChild(new Run(this, text.ToString()));
                }
            }
        }

        public override NodeType NodeType { get { return NodeType.Document; } }

        public IEnumerable<Section> Sections
        {
            get { return Children.OfType<Section>().ToList(); }
        }

        public Range Range
        {
            get { return new Range(this); }
        }

        /// <summary>
        /// Draws the text lines of the page that PageIndex names on a white letter-size page at the
        /// options' resolution and writes it to the stream as a TIFF image.
        /// </summary>
        public void Save(Stream stream, ImageSaveOptions saveOptions)
        {
            float dpi = saveOptions.Resolution;
            // The page is always 8.5 by 11 inches, and only the text is drawn, in one monospace
            // font at 48 lines a page; Aspose.Words lays out the document's own page setup,
            // formatting and images.
            using (Bitmap page = new Bitmap((int)(8.5f * dpi), (int)(11f * dpi)))
            {
                page.SetResolution(dpi, dpi);
                using (Graphics graphics = Graphics.FromImage(page))
                using (Font font = new Font(FontFamily.GenericMonospace, 11f, GraphicsUnit.Point))
                {
                    graphics.Clear(saveOptions.PaperColor);
                    graphics.TextRenderingHint = saveOptions.UseAntiAliasing ? TextRenderingHint.AntiAlias : TextRenderingHint.SingleBitPerPixelGridFit;
                    float lineHeight = 13.5f * dpi / 72f;
                    float y = dpi;
                    foreach (string line in Lines().Skip(saveOptions.PageIndex * LinesPerPage).Take(LinesPerPage))
                    {
                        graphics.DrawString(line, font, Brushes.Black, dpi, y);
                        y += lineHeight;
                    }
                }
                page.Save(stream, ImageFormat.Tiff);
            }
        }

        /// <summary>
        /// The body text as lines of at most CharactersPerLine characters, broken at spaces.
        /// </summary>
        private List<string> Lines()
        {
            List<string> lines = new List<string>();
            foreach (Paragraph paragraph in Paragraphs())
            {
                foreach (string textLine in paragraph.GetText().TrimEnd('\r').Replace("\t", "    ").Split('\n'))
                {
                    string rest = textLine;
                    while (rest.Length > CharactersPerLine)
                    {
                        int cut = rest.LastIndexOf(' ', CharactersPerLine);
                        cut = cut > 0 ? cut : CharactersPerLine;
                        lines.Add(rest.Substring(0, cut));
                        rest = rest.Substring(cut).TrimStart(' ');
                    }
                    lines.Add(rest);
                }
            }
            return lines;
        }
    }
}
