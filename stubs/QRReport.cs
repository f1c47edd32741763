// Stand-in for the commercial report library's QR bar code and image export, which can't be had.
// Only the members the pairing dialog uses. ExportToImage draws a real QR code with QRCoder.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using QRCoder;

namespace DevExpress.Drawing {
    public enum DXImageFormat {
        Png
    }

    public class DXMargins {
        public DXMargins(int left, int right, int top, int bottom) {
            Left = left;
            Right = right;
        }

        public int Left { get; }
        public int Right { get; }
    }
}

namespace DevExpress.Drawing.Printing {
    public enum DXPaperKind {
        Custom
    }
}

namespace DevExpress.XtraPrinting {
    public class ImageExportOptions {
        public DevExpress.Drawing.DXImageFormat Format { get; set; }
    }
}

namespace DevExpress.XtraPrinting.BarCode {
    public enum QRCodeCompactionMode {
        Byte
    }

    // Values in the order of QRCoder's ECCLevel, so one casts to the other.
    public enum QRCodeErrorCorrectionLevel {
        L
    }

    public enum QRCodeVersion {
        AutoVersion
    }

    public class QRCodeGenerator {
        public QRCodeCompactionMode CompactionMode { get; set; }
        public QRCodeErrorCorrectionLevel ErrorCorrectionLevel { get; set; }
        public QRCodeVersion Version { get; set; }
    }
}

namespace DevExpress.XtraReports.UI {
    using DevExpress.Drawing;
    using DevExpress.Drawing.Printing;
    using DevExpress.XtraPrinting;
    using DevExpress.XtraPrinting.BarCode;

    public class XRBarCode {
        public QRCodeGenerator Symbology { get; set; }
        public bool AutoModule { get; set; }
        public bool ShowText { get; set; }
        public string Text { get; set; }
        public float WidthF { get; set; }
        public float HeightF { get; set; }
    }

    public class DetailBand {
        public List<XRBarCode> Controls { get; } = new List<XRBarCode>();
    }

    public class XtraReport {
        public List<DetailBand> Bands { get; } = new List<DetailBand>();
        public DXPaperKind PaperKind { get; set; }
        public int PageWidth { get; set; }
        public int PageHeight { get; set; }
        public DXMargins Margins { get; set; } = new DXMargins(0, 0, 0, 0);

        /// <summary>
        /// Writes the report's first bar code to the stream as a PNG QR code of its Text, at its
        /// error-correction level, with modules as large as the width between the margins allows.
        /// </summary>
        public void ExportToImage(Stream stream, ImageExportOptions options) {
            XRBarCode barCode = Bands.SelectMany(b => b.Controls).First();
            var level = (QRCoder.QRCodeGenerator.ECCLevel)(int)barCode.Symbology.ErrorCorrectionLevel;
            using (var generator = new QRCoder.QRCodeGenerator())
            using (QRCodeData data = generator.CreateQrCode(barCode.Text, level)) {
                int width = PageWidth - Margins.Left - Margins.Right;
                byte[] png = new PngByteQRCode(data).GetGraphic(System.Math.Max(1, width / data.ModuleMatrix.Count));
                stream.Write(png, 0, png.Length);
            }
        }
    }
}
