// Stand-in for the Aspose.Words document library: the image save options and the watermark shape
// that the service names. The shape's values are kept; nothing draws it.
namespace Aspose.Words.Saving
{
    using System.Drawing;

    public class ImageSaveOptions
    {
        public ImageSaveOptions(SaveFormat saveFormat)
        {
            SaveFormat = saveFormat;
            PaperColor = Color.White;
            Resolution = 96;
            PageCount = 1;
        }

        public SaveFormat SaveFormat { get; set; }
        public bool UseHighQualityRendering { get; set; }
        public bool UseAntiAliasing { get; set; }
        public Color PaperColor { get; set; }
        public float Resolution { get; set; }
        public int PageIndex { get; set; }
        public int PageCount { get; set; }
    }
}

namespace Aspose.Words.Drawing
{
    using System.Drawing;

    /// <summary>
    /// Each enum here holds only the one member the service uses, while Aspose.Words defines
    /// several values for each; WrapType, for example, also has Inline, Square and Tight.
    /// </summary>
    public enum ShapeType { TextPlainText }
    public enum RelativeHorizontalPosition { Page }
    public enum RelativeVerticalPosition { Page }
    public enum WrapType { None }
    public enum VerticalAlignment { Center }
    public enum HorizontalAlignment { Center }

    public class TextPath
    {
        public string Text { get; set; }
        public string FontFamily { get; set; }
    }

    public class Fill
    {
        public Color Color { get; set; }
    }

    public class Shape : Node
    {
        public Shape(DocumentBase doc, ShapeType shapeType) : base(doc)
        {
            ShapeType = shapeType;
            TextPath = new TextPath();
            Fill = new Fill();
        }

        public override NodeType NodeType { get { return NodeType.Shape; } }
        public ShapeType ShapeType { get; private set; }
        public TextPath TextPath { get; private set; }
        public Fill Fill { get; private set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public double Rotation { get; set; }
        public Color StrokeColor { get; set; }
        public RelativeHorizontalPosition RelativeHorizontalPosition { get; set; }
        public RelativeVerticalPosition RelativeVerticalPosition { get; set; }
        public WrapType WrapType { get; set; }
        public VerticalAlignment VerticalAlignment { get; set; }
        public HorizontalAlignment HorizontalAlignment { get; set; }
    }
}
