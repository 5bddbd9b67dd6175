// Stand-in for DevExpress XtraReports (outside library, not available): a report holds its bands,
// the bands and panels hold their controls, and each control holds the properties its designer
// code sets. No report is laid out, rendered, printed or exported.
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Printing;
using DevExpress.Utils;
using DevExpress.XtraPrinting;
using DevExpress.XtraPrinting.Drawing;

namespace DevExpress.XtraReports.UI
{
    public class XtraReport : Component, ISupportInitialize
    {
        public List<Band> Bands { get; } = new List<Band>();
        public Font Font { get; set; }
        public Margins Margins { get; set; } = new Margins();
        public object Tag { get; set; }
        public string Version { get; set; }

        // Nothing is laid out, so there is nothing to hold back while the designer code runs.
        void ISupportInitialize.BeginInit()
        {
        }

        void ISupportInitialize.EndInit()
        {
        }
    }

    public class XRControl
    {
        public string Name { get; set; }
        public PointFloat LocationFloat { get; set; }
        public SizeF SizeF { get; set; }
        public Font Font { get; set; }
        public Color ForeColor { get; set; }
        public Color BorderColor { get; set; }
        public float BorderWidth { get; set; }
        public BorderSide Borders { get; set; }
        public PaddingInfo Padding { get; set; }
        public object Tag { get; set; }
        public bool CanGrow { get; set; } = true;
        public bool KeepTogether { get; set; } = true;
        public StylePriority StylePriority { get; } = new StylePriority();
        public List<ExpressionBinding> ExpressionBindings { get; } = new List<ExpressionBinding>();
        public List<XRControl> Controls { get; } = new List<XRControl>();
    }

    public abstract class Band : XRControl
    {
        public float HeightF
        {
            get => SizeF.Height;
            set => SizeF = new SizeF(SizeF.Width, value);
        }
    }

    public class TopMarginBand : Band
    {
    }

    public class BottomMarginBand : Band
    {
    }

    public class DetailBand : Band
    {
    }

    public class XRPanel : XRControl
    {
    }

    public class XRPageBreak : XRControl
    {
    }

    public class XRLabel : XRControl
    {
        public string Text { get; set; }
        public TextAlignment TextAlignment { get; set; }
        public string TextFormatString { get; set; }
        public bool Multiline { get; set; }
        public float Angle { get; set; }
    }

    public class XRPageInfo : XRLabel
    {
        public PageInfo PageInfo { get; set; }
    }

    public class XRPictureBox : XRControl
    {
        public ImageSource ImageSource { get; set; }
        public ImageSizeMode Sizing { get; set; }
    }

    // Which of a control's own properties win over its style's.
    public class StylePriority
    {
        public bool UseFont { get; set; } = true;
        public bool UseForeColor { get; set; } = true;
        public bool UseBorders { get; set; } = true;
        public bool UseBorderColor { get; set; } = true;
        public bool UseBorderWidth { get; set; } = true;
        public bool UseTextAlignment { get; set; } = true;
    }

    public class ExpressionBinding
    {
        public ExpressionBinding(string eventName, string propertyName, string expression)
        {
            EventName = eventName;
            PropertyName = propertyName;
            Expression = expression;
        }

        public string EventName { get; }
        public string PropertyName { get; }
        public string Expression { get; }
    }
}

namespace DevExpress.XtraPrinting
{
    public enum BorderSide
    {
        None = 0,
        All = 15
    }

    public enum TextAlignment
    {
        TopLeft,
        TopCenter,
        MiddleLeft,
        MiddleCenter,
        MiddleRight,
        BottomLeft,
        BottomCenter,
        BottomRight
    }

    public enum ImageSizeMode
    {
        StretchImage,
        ZoomImage
    }

    public enum PageInfo
    {
        None,
        DateTime
    }

    public struct PaddingInfo
    {
        public PaddingInfo(int left, int right, int top, int bottom, float dpi)
        {
            Left = left;
            Right = right;
            Top = top;
            Bottom = bottom;
            Dpi = dpi;
        }

        public int Left { get; }
        public int Right { get; }
        public int Top { get; }
        public int Bottom { get; }
        public float Dpi { get; }
    }
}

namespace DevExpress.XtraPrinting.Drawing
{
    public class ImageSource
    {
        public ImageSource(Image image, bool useImageResolution)
        {
            Image = image;
            UseImageResolution = useImageResolution;
        }

        public Image Image { get; }
        public bool UseImageResolution { get; }
    }
}

namespace DevExpress.Utils
{
    public struct PointFloat
    {
        public PointFloat(float x, float y)
        {
            X = x;
            Y = y;
        }

        public float X { get; }
        public float Y { get; }
    }
}
