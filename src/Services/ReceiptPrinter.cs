/*
 * Prints a receipt, a list of typed lines, to a Windows printer through System.Drawing printing.
 * Print looks up the layout for the printer, sets the paper width from millimetres and loads an
 * optional logo. It then handles each PrintPage event by computing content bounds and calling
 * RenderPage, which draws lines from a shared index until one no longer fits and returns the index
 * to resume from. RenderPage asks MeasureLineHeight how tall each line will be before drawing it,
 * so the measuring and drawing code must agree on fonts, widths and padding. All coordinates are
 * hundredths of an inch, and rows are laid out right-to-left, with cells filling from the right
 * edge toward the left.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.IO;

namespace CalnoLor.Native.Services
{
    public static class ReceiptPrinter
    {
        /// <summary>
        /// Copies the installed printer names into a new list in enumeration order; the list is
        /// empty when no printer is installed.
        /// </summary>
        public static List<string> ListPrinters()
        {
            var result = new List<string>();
            foreach (string printer in System.Drawing.Printing.PrinterSettings.InstalledPrinters)
            {
                result.Add(printer);
            }
            return result;
        }

        /// <summary>
        /// Converts millimetres to hundredths of an inch, the unit of PaperSize and of page bounds,
        /// rounding to the nearest whole unit; for example 80 mm gives 80 / 25.4 * 100 = 314.96,
        /// which becomes 315.
        /// </summary>
        private static int MmToHundredths(double mm)
        {
            return (int)Math.Round(mm / 25.4d * 100d);
        }

        /// <summary>
        /// Prints the whole document synchronously and throws InvalidOperationException when the
        /// chosen printer is not valid; doc and settings are dereferenced without null checks.
        /// </summary>
        public static void Print(ReceiptDocument doc, string printerName, PrinterSettings settings)
        {
            var layout = settings.GetLayoutForPrinter(printerName);

            using (var printDocument = new PrintDocument())
            {
                // A blank name leaves the PrintDocument on its default printer, so the validity
                // check below then tests that printer.
                if (!string.IsNullOrWhiteSpace(printerName))
                    printDocument.PrinterSettings.PrinterName = printerName;

                // IsValid is false when no installed printer has this name; the message embeds the
                // name as given.
                if (!printDocument.PrinterSettings.IsValid)
                    throw new InvalidOperationException("پرینتر «" + printerName + "» پیدا نشد یا در دسترس نیست.");

                // For an 80 mm layout this is 315, and the same value is passed to
                // ComputeContentBounds so content width follows the paper rather than the
                // printer's reported page.
                int widthHundredthsInch = MmToHundredths(layout.PaperWidthMm);
                // The height is fixed at 1100 hundredths, that is 11 inches; longer receipts
                // continue on further pages through HasMorePages.
                printDocument.DefaultPageSettings.PaperSize = new PaperSize("Receipt", widthHundredthsInch, 1100);
                // StandardPrintController spools the job without the progress dialog that
                // PrintDocument shows by default.
                printDocument.PrintController = new StandardPrintController();

                var lines = doc.Lines;
                // The lambda captures this variable, so each PrintPage call resumes at the line
                // where the previous page stopped.
                int currentIndex = 0;

                Image logoImage = null;
                // The logo is loaded once for the whole job; a missing file or one that fails to
                // load simply prints without a logo.
                if (layout.ShowLogo && !string.IsNullOrWhiteSpace(layout.LogoPath) && File.Exists(layout.LogoPath))
                {
                    try { logoImage = Image.FromFile(layout.LogoPath); }
                    catch { logoImage = null; }
                }

                try
                {
                    printDocument.PrintPage += (s, e) =>
                    {
                        // Bounds are recomputed for each page because the page height comes from
                        // the event arguments.
                        var bounds = ComputeContentBounds(e, layout, widthHundredthsInch);
                        currentIndex = RenderPage(e, bounds, lines, currentIndex, layout, logoImage);
                        // RenderPage draws at least one line per page, so the index always
                        // advances and the job ends.
                        e.HasMorePages = currentIndex < lines.Count;
                    };
                    // Print raises PrintPage repeatedly for as long as the handler sets
                    // HasMorePages to true.
                    printDocument.Print();
                }
                finally
                {
                    // Runs whether printing finished or threw, releasing the image loaded above.
                    logoImage?.Dispose();
                }
            }
        }

        /// <summary>
        /// Builds the drawing rectangle from the millimetre margins and offsets. Offsets move the
        /// rectangle but do not shrink it, so a positive offset pushes content past the right or
        /// bottom margin. Width and height never drop below 5 mm, which is 20 units. Example: paper
        /// 315 with 3 mm side margins (12 each) gives a content width of 315 - 24 = 291.
        /// </summary>
        private static Rectangle ComputeContentBounds(PrintPageEventArgs e, PrintLayoutSettings layout, int widthHundredthsInch)
        {
            int marginLeft = MmToHundredths(layout.MarginLeftMm);
            int marginRight = MmToHundredths(layout.MarginRightMm);
            int marginTop = MmToHundredths(layout.MarginTopMm);
            int marginBottom = MmToHundredths(layout.MarginBottomMm);
            int offsetX = MmToHundredths(layout.ContentOffsetXMm);
            int offsetY = MmToHundredths(layout.ContentOffsetYMm);

            int pageHeight = e.PageBounds.Height;
            int contentWidth = Math.Max(MmToHundredths(5), widthHundredthsInch - marginLeft - marginRight);
            int contentHeight = Math.Max(MmToHundredths(5), pageHeight - marginTop - marginBottom);

            return new Rectangle(marginLeft + offsetX, marginTop + offsetY, contentWidth, contentHeight);
        }

        /// <summary>
        /// Picks the font family in order: the layout's font file, then the named installed family,
        /// then EmbeddedFonts.Vazir. The FontFamily constructor throws on an unknown name, and the
        /// catch turns that into the fallback. RenderPage calls this once per page and
        /// MeasureLineHeight once per line, so the lookup repeats for every line.
        /// </summary>
        private static FontFamily ResolveFontFamily(PrintLayoutSettings layout)
        {
            var embedded = EmbeddedFonts.LoadFromFile(layout.FontFilePath);
            if (embedded != null) return embedded;

            if (string.IsNullOrWhiteSpace(layout.FontFamilyName)) return EmbeddedFonts.Vazir;
            try { return new FontFamily(layout.FontFamilyName); }
            catch { return EmbeddedFonts.Vazir; }
        }

        /// <summary>
        /// When the family lacks the requested style, tries Regular, then Bold, then Italic; if
        /// none is available the requested style is passed on unchanged. The caller owns the
        /// returned Font and must dispose it.
        /// </summary>
        private static Font MakeFont(FontFamily family, float size, FontStyle style)
        {
            if (!family.IsStyleAvailable(style))
            {
                if (family.IsStyleAvailable(FontStyle.Regular)) style = FontStyle.Regular;
                else if (family.IsStyleAvailable(FontStyle.Bold)) style = FontStyle.Bold;
                else if (family.IsStyleAvailable(FontStyle.Italic)) style = FontStyle.Italic;
            }
            return new Font(family, size, style);
        }

        /// <summary>
        /// The layout's bold flag sets the body style; Header, Badge and keys are drawn bold
        /// whatever this returns.
        /// </summary>
        private static FontStyle BodyStyleFor(PrintLayoutSettings layout)
        {
            return layout.FontBold ? FontStyle.Bold : FontStyle.Regular;
        }

        /// <summary>
        /// Graphics.DrawRectangle is called with integers, so each value is rounded on its own; the
        /// drawn right edge can therefore differ by one unit from round(x + w).
        /// </summary>
        private static void DrawRect(Graphics g, Pen pen, float x, float y, float w, float h)
        {
            g.DrawRectangle(pen, (int)Math.Round(x), (int)Math.Round(y), (int)Math.Round(w), (int)Math.Round(h));
        }

        /// <summary>
        /// Draws lines from startIndex down the page and returns the index of the first line not
        /// drawn, which is lines.Count when the document is finished. y is the top of the next free
        /// row and only grows.
        /// </summary>
        private static int RenderPage(PrintPageEventArgs e, Rectangle bounds, List<ReceiptLine> lines, int startIndex, PrintLayoutSettings layout, Image logoImage)
        {
            var g = e.Graphics;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            // Scale is width / 305 clamped to the range 0.74 to 1, then multiplied by the layout's
            // FontSizeScale. Example: a width of 291 gives 0.954, a width of 180 gives 0.59 and is
            // raised to 0.74, and a width of 400 is capped at 1.
            const float baselineWidthHundredthsInch = 305f;
            const float MinScale = 0.74f;

            float y = bounds.Top;
            float width = bounds.Width;
            float scale = Math.Max(MinScale, Math.Min(1f, width / baselineWidthHundredthsInch)) * (float)layout.FontSizeScale;

            using (var borderPen = new Pen(Color.Black, 1f))
            using (var thickPen = new Pen(Color.Black, 1.6f))
            using (var dashPen = new Pen(Color.Black, 1f) { DashStyle = DashStyle.Dash })
            using (var blackBrush = new SolidBrush(Color.Black))
            using (var grayBrush = new SolidBrush(Color.FromArgb(240, 240, 240)))
            using (var lightGrayBrush = new SolidBrush(Color.FromArgb(250, 250, 250)))
            {
                // All three formats are right-to-left. Under that flag Near aligns to the right
                // edge and Far to the left, which is why the format named right uses Near and the
                // one named left uses Far.
                var center = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, FormatFlags = StringFormatFlags.DirectionRightToLeft };
                var right = new StringFormat { Alignment = StringAlignment.Near, LineAlignment = StringAlignment.Center, FormatFlags = StringFormatFlags.DirectionRightToLeft };
                var left = new StringFormat { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Center, FormatFlags = StringFormatFlags.DirectionRightToLeft };

                var family = ResolveFontFamily(layout);
                var bodyStyle = BodyStyleFor(layout);
                // Leading is the gap and inner padding unit, 4 units at scale 1; it scales so that
                // spacing shrinks together with the fonts.
                float leading = 4f * scale;
                int i = startIndex;

                // The logo is drawn only on the page that starts at the first line, centred, with
                // its height set from the image's aspect ratio. Example: LogoWidthMm 30 gives 118
                // units, and a 200 by 100 image is then 59 units tall. Its height is not checked
                // against bounds.Bottom.
                if (i == 0 && logoImage != null)
                {
                    float logoWidth = MmToHundredths(layout.LogoWidthMm);
                    float logoHeight = logoWidth * logoImage.Height / logoImage.Width;
                    float logoX = bounds.Left + ((width - logoWidth) / 2f);
                    g.DrawImage(logoImage, logoX, y, logoWidth, logoHeight);
                    y += logoHeight + leading;
                }

                // Highlight the leading cluster of Header, SubHeader and Badge lines at the top
                if (i == 0)
                {
                    // Counts the run of Header, SubHeader and Badge lines from index 0; it stops
                    // at the first other type, so headers appearing later in the receipt are never
                    // highlighted.
                    int clusterEnd = 0;
                    while (clusterEnd < lines.Count && 
                           (lines[clusterEnd].Type == ReceiptLineType.Header || lines[clusterEnd].Type == ReceiptLineType.SubHeader || lines[clusterEnd].Type == ReceiptLineType.Badge))
                    {
                        clusterEnd++;
                    }
                    if (clusterEnd > 0)
                    {
                        // The band uses the fixed EstimateHeight values rather than measured
                        // heights, plus one leading of padding above and one below. It is filled
                        // before any text, so the text draws on top of it.
                        float highlightHeight = 0f;
                        for (int j = 0; j < clusterEnd; j++)
                        {
                            highlightHeight += EstimateHeight(lines[j], scale);
                        }
                        highlightHeight += leading * 2f;
                        g.FillRectangle(lightGrayBrush, bounds.Left, y, width, highlightHeight);
                        // Moves down one leading so the first header starts inside the band; the
                        // second leading added to the band's height becomes bottom padding.
                        y += leading;
                    }
                }

                while (i < lines.Count)
                {
                    var line = lines[i];
                    // Measured with the same font, style and width that the matching case below
                    // draws with, so the row fits the space that is checked.
                    float height = MeasureLineHeight(g, line, width, scale, layout);
                    // A line that does not fit ends the page, and the same line is retried at the
                    // top of the next page. The first line of a page is always drawn, even if it is
                    // taller than the page, so the job cannot repeat a blank page forever.
                    if (y + height > bounds.Bottom && i > startIndex) break;

                    switch (line.Type)
                    {
                        // Headers are always bold and centred; the font size comes from the line,
                        // multiplied by the page scale.
                        case ReceiptLineType.Header:
                            using (var f = MakeFont(family, line.FontSize * scale, FontStyle.Bold))
                            {
                                g.DrawString(line.Text, f, blackBrush, new RectangleF(bounds.Left, y, width, height), center);
                                y += height;
                            }
                            break;
                        case ReceiptLineType.SubHeader:
                            using (var f = MakeFont(family, line.FontSize * scale, bodyStyle))
                            {
                                g.DrawString(line.Text, f, blackBrush, new RectangleF(bounds.Left, y, width, height), center);
                                y += height;
                                
                                // The SubHeader ends its group when the next line is not Header,
                                // SubHeader or Badge, or when it is the last line of the document.
                                bool isLastInCluster = false;
                                if (i + 1 < lines.Count)
                                {
                                    var next = lines[i + 1].Type;
                                    if (next != ReceiptLineType.Header && next != ReceiptLineType.SubHeader && next != ReceiptLineType.Badge)
                                        isLastInCluster = true;
                                }
                                else
                                {
                                    isLastInCluster = true;
                                }
                                
                                if (isLastInCluster)
                                {
                                    if (IsInsideInitialHeaderCluster(lines, i))
                                    {
                                        y += leading * 0.5f;
                                        g.DrawLine(thickPen, bounds.Left, y, bounds.Right, y);
                                        y += leading;
                                    }
                                }
                            }
                            break;
                        case ReceiptLineType.Badge:
                            using (var f = MakeFont(family, line.FontSize * scale, FontStyle.Bold))
                            {
                                // Inset by one unit at the top and the bottom, so the dashed
                                // borders of adjacent badges do not overlap.
                                var rect = new RectangleF(bounds.Left, y + 1f, width, height - 2f);
                                DrawRect(g, dashPen, rect.X, rect.Y, rect.Width, rect.Height);
                                g.DrawString(line.Text, f, blackBrush, rect, center);
                                y += height;
                            }
                            break;
                        case ReceiptLineType.KeyValue:
                            // Both fonts are fixed at 9 points times scale, ignoring
                            // line.FontSize, which matches the single-line height
                            // MeasureLineHeight reserves.
                            using (var fk = MakeFont(family, 9f * scale, FontStyle.Bold))
                            using (var fv = MakeFont(family, 9f * scale, bodyStyle))
                            {
                                var rect = new RectangleF(bounds.Left, y, width, height);
                                DrawRect(g, borderPen, rect.X, rect.Y, rect.Width, rect.Height);
                                
                                // The key takes the right 32% of the row, for example 93 of 291
                                // units. The value fills the rest, with a leading of padding on
                                // each side, and a vertical line divides the two.
                                float keyWidth = width * 0.32f;
                                g.DrawString(line.Key, fk, blackBrush, new RectangleF(bounds.Right - keyWidth, y, keyWidth, height), right);
                                g.DrawLine(borderPen, bounds.Right - keyWidth, y, bounds.Right - keyWidth, y + height);
                                g.DrawString(line.Value, fv, blackBrush, new RectangleF(bounds.Left + leading, y, width - keyWidth - leading * 2f, height), right);
                                y += height;
                            }
                            break;
                        case ReceiptLineType.Box:
                            using (var fTitle = MakeFont(family, 9.5f * scale, FontStyle.Bold))
                            using (var fText = MakeFont(family, 9f * scale, bodyStyle))
                            {
                                var rect = new RectangleF(bounds.Left, y, width, height);
                                DrawRect(g, borderPen, rect.X, rect.Y, rect.Width, rect.Height);
                                // The title row is one line of the title font plus 2 units; the
                                // body text starts directly below it and is padded by one leading
                                // on each side.
                                float titleHeight = fTitle.GetHeight(g) + 2f;
                                g.DrawString(line.BoxTitle, fTitle, blackBrush, new RectangleF(bounds.Left + leading, y + leading * 0.5f, width - leading * 2f, titleHeight), right);
                                g.DrawString(line.Text, fText, blackBrush, new RectangleF(bounds.Left + leading, y + leading * 0.5f + titleHeight, width - leading * 2f, height - titleHeight - leading), right);
                                y += height;
                            }
                            break;
                        case ReceiptLineType.Text:
                            using (var f = MakeFont(family, line.FontSize * scale, line.Bold ? FontStyle.Bold : bodyStyle))
                            {
                                // Text is inset 2 units on each side, and line.Bold overrides the
                                // layout's body style.
                                g.DrawString(line.Text, f, blackBrush, new RectangleF(bounds.Left + 2, y, width - 4f, height), center);
                                y += height;
                            }
                            break;
                        case ReceiptLineType.FooterText:
                            // A footer line can name its own font file; when that file is blank or
                            // fails to load, the page's family is used. The style is Regular
                            // unless the line is bold, so the layout's bold flag does not apply
                            // here.
                            var footerFamily = string.IsNullOrWhiteSpace(line.FontFilePath)
                                ? family
                                : (EmbeddedFonts.LoadFromFile(line.FontFilePath) ?? family);
                            using (var f = MakeFont(footerFamily, line.FontSize * scale, line.Bold ? FontStyle.Bold : FontStyle.Regular))
                            {
                                g.DrawString(line.Text, f, blackBrush, new RectangleF(bounds.Left + 2, y, width - 4f, height), center);
                                y += height;
                            }
                            break;
                        case ReceiptLineType.Barcode:
                            // The returned widths are drawn as alternating bars and gaps, starting
                            // with a bar. When Encode returns null nothing is drawn, but the row's
                            // height is still skipped.
                            var widths = Code128.Encode(line.Text);
                            if (widths != null)
                            {
                                int totalUnits = 0;
                                foreach (int w in widths) totalUnits += w;

                                // Falls back to 203 when the device reports no horizontal DPI.
                                float dpiX = g.DpiX > 0 ? g.DpiX : 203f;
                                float availableInches = (width - 4f) / 100f;
                                float maxDotsInWidth = availableInches * dpiX;
                                // Chooses a whole number of printer dots per module, leaving room
                                // for 20 extra modules, so every bar spans whole dots. Example:
                                // width 291 at 203 dpi gives 2.87 in, or 582.6 dots; with 101
                                // modules, 582.6 / 121 = 4.8, which rounds down to 4 dots, so a
                                // module is 400 / 203 = 1.97 units.
                                int dotsPerModule = Math.Max(1, (int)Math.Floor(maxDotsInWidth / (totalUnits + 20)));
                                float moduleWidth = (dotsPerModule * 100f) / dpiX;
                                // When even one dot per module overflows the row, modules shrink
                                // to fractional widths so the code still fits within width - 2.
                                if (moduleWidth * totalUnits > (width - 2f)) moduleWidth = (width - 2f) / totalUnits;

                                // Bars are 34 times scale tall and start 4 times scale down,
                                // inside the 42 times scale that MeasureLineHeight reserves.
                                float barcodeHeight = 34f * scale;
                                float barcodeX = bounds.Left + (width - (moduleWidth * totalUnits)) / 2f;
                                float barcodeY = y + 4f * scale;

                                var originalMode = g.SmoothingMode;
                                // Smoothing is turned off so bar edges are not blended with the
                                // gaps, then restored for the lines that follow.
                                g.SmoothingMode = SmoothingMode.None;
                                float currentX = barcodeX;
                                bool drawBar = true;
                                foreach (int w in widths)
                                {
                                    float barWidth = w * moduleWidth;
                                    if (drawBar)
                                    {
                                        g.FillRectangle(blackBrush, currentX, barcodeY, barWidth, barcodeHeight);
                                    }
                                    currentX += barWidth;
                                    drawBar = !drawBar;
                                }
                                g.SmoothingMode = originalMode;
                            }
                            y += height;
                            break;
                        case ReceiptLineType.FooterImage:
                            // line.Text holds the image path. The image is opened again here after
                            // MeasureLineHeight already opened it; a missing or unreadable file
                            // was measured as 0 and draws nothing.
                            if (File.Exists(line.Text))
                            {
                                try
                                {
                                    using (var img = Image.FromFile(line.Text))
                                    {
                                        // The default width is 26 mm, which is 102 units; the
                                        // height keeps the image's aspect ratio.
                                        float logoWidth = MmToHundredths(line.ImageWidthMm ?? 26f);
                                        float logoHeight = logoWidth * img.Height / img.Width;
                                        float logoX = bounds.Left + ((width - logoWidth) / 2f);
                                        g.DrawImage(img, logoX, y, logoWidth, logoHeight);
                                    }
                                }
                                catch { }
                            }
                            y += height;
                            break;
                        case ReceiptLineType.Separator:
                            // Dashed line through the middle of the 10-unit separator row.
                            g.DrawLine(dashPen, bounds.Left, y + height / 2f, bounds.Right, y + height / 2f);
                            y += height;
                            break;
                        case ReceiptLineType.Space:
                            y += height;
                            break;
                        case ReceiptLineType.ItemsHeader:
                            using (var f = MakeFont(family, 9f * scale, FontStyle.Bold))
                            {
                                // The grey fill comes first so that the cell borders and labels
                                // draw over it.
                                g.FillRectangle(grayBrush, bounds.Left, y, width, height);
                                DrawItemRowCells(g, bounds, y, height, width, line, f, borderPen, center, right);
                                y += height;
                            }
                            break;
                        case ReceiptLineType.ItemRow:
                            using (var f = MakeFont(family, 9f * scale, bodyStyle))
                            {
                                DrawItemRowCells(g, bounds, y, height, width, line, f, borderPen, center, right);
                                y += height;
                            }
                            break;
                        case ReceiptLineType.TableHeader:
                            // Fills the row grey before DrawTableCells draws the borders and text
                            // over it.
                            g.FillRectangle(grayBrush, bounds.Left, y, width, height);
                            DrawTableCells(g, bounds, y, height, width, line, family, 9f * scale, FontStyle.Bold, borderPen, center);
                            y += height;
                            break;
                        case ReceiptLineType.TableRow:
                            DrawTableCells(g, bounds, y, height, width, line, family, 9f * scale, bodyStyle, borderPen, center);
                            y += height;
                            break;
                        case ReceiptLineType.Total:
                            // Draws a thick rule at the row's top, then leaves one leading before
                            // the text.
                            g.DrawLine(thickPen, bounds.Left, y, bounds.Right, y);
                            y += leading;
                            float totalFontSize = line.FontSize * scale;
                            FontStyle totalStyle = line.Bold ? FontStyle.Bold : bodyStyle;
                            Font totalFont = MakeFont(family, totalFontSize, totalStyle);
                            
                            SizeF keySize = g.MeasureString(line.Key, totalFont);
                            SizeF valueSize = g.MeasureString(line.Value, totalFont);
                            
                            // Shrinks the font in half-point steps until key and value together
                            // fit within width - 4. The size check runs before each step, so the
                            // font can end just under 6.5; for example 6.59 becomes 6.09. A start
                            // of 12 that fits only at 10.5 takes three steps.
                            while (keySize.Width + valueSize.Width > width - 4f && totalFontSize > 6.5f)
                            {
                                totalFontSize -= 0.5f;
                                totalFont.Dispose();
                                totalFont = MakeFont(family, totalFontSize, totalStyle);
                                keySize = g.MeasureString(line.Key, totalFont);
                                valueSize = g.MeasureString(line.Value, totalFont);
                            }
                            
                            float totalRowHeight = totalFont.GetHeight(g) + 4f;
                            
                            // The key is drawn flush to the right edge and the value flush to the
                            // left, each in a rectangle exactly as wide as its measured text.
                            g.DrawString(line.Key, totalFont, blackBrush, new RectangleF(bounds.Right - keySize.Width, y, keySize.Width, totalRowHeight), right);
                            g.DrawString(line.Value, totalFont, blackBrush, new RectangleF(bounds.Left, y, valueSize.Width, totalRowHeight), left);
                            totalFont.Dispose();
                            // MeasureLineHeight reserved this row at the starting font size,
                            // which the loop above only ever shrinks.
                            y += totalRowHeight + leading;
                            break;
                    }
                    // Each line that passed the fit check counts as drawn, including images or
                    // barcodes that produced nothing.
                    i++;
                }

                return i;
            }
        }

        /// <summary>
        /// Returns true only when every line from 0 through currentIndex is a Header, SubHeader or
        /// Badge. It scans from the start on every call.
        /// </summary>
        private static bool IsInsideInitialHeaderCluster(List<ReceiptLine> lines, int currentIndex)
        {
            for (int j = 0; j <= currentIndex; j++)
            {
                var type = lines[j].Type;
                if (type != ReceiptLineType.Header && type != ReceiptLineType.SubHeader && type != ReceiptLineType.Badge)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Draws four bordered cells from the right edge leftward: name 40%, quantity 12%, unit
        /// price 24% and total 24%, which together cover the full width. Example: a width of 291
        /// gives 116.4, 34.9, 69.8 and 69.8. Only the name wraps, inside 3 units of padding; the
        /// other three columns are centred and do not wrap.
        /// </summary>
        private static void DrawItemRowCells(Graphics g, Rectangle bounds, float y, float rowHeight, float width, ReceiptLine line, Font font, Pen border, StringFormat center, StringFormat right)
        {
            float nameW = width * 0.40f;
            float qtyW = width * 0.12f;
            float unitPriceW = width * 0.24f;
            float totalW = width * 0.24f;
            float padding = 3f;

            // Copies the centred format and adds NoWrap, so the caller's format is left unchanged.
            var centerNoWrap = new StringFormat(center) { FormatFlags = center.FormatFlags | StringFormatFlags.NoWrap };

            float currentX = bounds.Right;
            
            DrawRect(g, border, currentX - nameW, y, nameW, rowHeight);
            g.DrawString(line.Col1, font, Brushes.Black, new RectangleF(currentX - nameW + padding, y, nameW - padding * 2f, rowHeight), right);
            currentX -= nameW;

            DrawRect(g, border, currentX - qtyW, y, qtyW, rowHeight);
            g.DrawString(line.Col2, font, Brushes.Black, new RectangleF(currentX - qtyW, y, qtyW, rowHeight), centerNoWrap);
            currentX -= qtyW;

            DrawRect(g, border, currentX - unitPriceW, y, unitPriceW, rowHeight);
            g.DrawString(line.Col3, font, Brushes.Black, new RectangleF(currentX - unitPriceW, y, unitPriceW, rowHeight), centerNoWrap);
            currentX -= unitPriceW;

            DrawRect(g, border, currentX - totalW, y, totalW, rowHeight);
            g.DrawString(line.Col4, font, Brushes.Black, new RectangleF(currentX - totalW, y, totalW, rowHeight), centerNoWrap);
        }

        /// <summary>
        /// Draws bordered cells from the right edge leftward, each width * weight wide; weights are
        /// used as given, and the row spans the full width only if they sum to 1. Only as many
        /// cells are drawn as both arrays have entries, and a null array draws nothing. Each cell
        /// shrinks its own font from baseSize in half-point steps until the text fits cellWidth -
        /// 4, stopping once the size is 6.5 or below.
        /// </summary>
        private static void DrawTableCells(Graphics g, Rectangle bounds, float y, float rowHeight, float width, ReceiptLine line, FontFamily family, float baseSize, FontStyle style, Pen border, StringFormat center)
        {
            var cells = line.Cells ?? Array.Empty<string>();
            var weights = line.Weights ?? Array.Empty<float>();
            var centerNoWrap = new StringFormat(center) { FormatFlags = center.FormatFlags | StringFormatFlags.NoWrap };
            float currentX = bounds.Right;
            for (int i = 0; i < cells.Length && i < weights.Length; i++)
            {
                float cellWidth = width * weights[i];
                DrawRect(g, border, currentX - cellWidth, y, cellWidth, rowHeight);
                string text = cells[i] ?? "";
                float fitted = baseSize;
                var f = MakeFont(family, fitted, style);
                try
                {
                    while (fitted > 6.5f && g.MeasureString(text, f).Width > cellWidth - 4f)
                    {
                        fitted -= 0.5f;
                        f.Dispose();
                        f = MakeFont(family, fitted, style);
                    }
                    // Text starts 3 units below the row top and does not wrap.
                    g.DrawString(text, f, Brushes.Black, new RectangleF(currentX - cellWidth, y + 3f, cellWidth, rowHeight - 3f), centerNoWrap);
                }
                finally { f.Dispose(); }
                currentX -= cellWidth;
            }
        }

        /// <summary>
        /// Returns the height RenderPage reserves for a line. Text-like types are measured wrapped
        /// at the same width they are drawn in, plus padding, and the Math.Max with the font height
        /// keeps empty text at one full line.
        /// </summary>
        private static float MeasureLineHeight(Graphics g, ReceiptLine line, float width, float scale, PrintLayoutSettings layout)
        {
            var family = ResolveFontFamily(layout);
            var bodyStyle = BodyStyleFor(layout);
            switch (line.Type)
            {
                case ReceiptLineType.ItemsHeader:
                case ReceiptLineType.ItemRow:
                    using (var f = MakeFont(family, 9f * scale, bodyStyle))
                    {
                        // Equals the drawn name cell's width minus its 3-unit padding on each
                        // side, so wrapped item names get enough rows; the width never drops below
                        // 20.
                        float nameWidth = width * 0.40f - 6f;
                        var nameSize = g.MeasureString(line.Col1 ?? "", f, (int)Math.Max(20, nameWidth));
                        return Math.Max(f.GetHeight(g) + 8f, nameSize.Height + 8f);
                    }
                case ReceiptLineType.Box:
                    using (var fTitle = MakeFont(family, 9.5f * scale, FontStyle.Bold))
                    using (var fText = MakeFont(family, 9f * scale, bodyStyle))
                    {
                        // Matches the drawn text width of width minus two leadings; the extra 10
                        // units cover the title's 2 units, the half-leading and the bottom padding
                        // at scale 1.
                        float innerWidth = width - 4f * scale * 2f;
                        var textSize = g.MeasureString(line.Text ?? "", fText, (int)Math.Max(20, innerWidth));
                        return fTitle.GetHeight(g) + textSize.Height + 10f;
                    }
                case ReceiptLineType.Badge:
                    using (var f = MakeFont(family, line.FontSize * scale, FontStyle.Bold))
                    {
                        float innerWidth = width - (4f * scale * 2f);
                        var badgeSize = g.MeasureString(line.Text ?? "", f, (int)Math.Max(20, innerWidth));
                        return Math.Max(f.GetHeight(g) + 6f, badgeSize.Height + 6f);
                    }
                case ReceiptLineType.Text:
                    using (var f = MakeFont(family, line.FontSize * scale, line.Bold ? FontStyle.Bold : bodyStyle))
                    {
                        var size = g.MeasureString(line.Text ?? "", f, (int)Math.Max(20, width - 4f));
                        return Math.Max(f.GetHeight(g) + 4f, size.Height + 4f);
                    }
                case ReceiptLineType.FooterText:
                    var fFamily = string.IsNullOrWhiteSpace(line.FontFilePath)
                        ? family
                        : (EmbeddedFonts.LoadFromFile(line.FontFilePath) ?? family);
                    using (var f = MakeFont(fFamily, line.FontSize * scale, line.Bold ? FontStyle.Bold : FontStyle.Regular))
                    {
                        var size = g.MeasureString(line.Text ?? "", f, (int)Math.Max(20, width - 4f));
                        return Math.Max(f.GetHeight(g) + 4f, size.Height + 4f);
                    }
                case ReceiptLineType.Barcode:
                    // Covers the 4-times-scale top gap, the 34-times-scale bars and 4 times scale
                    // below them.
                    return 42f * scale;
                case ReceiptLineType.FooterImage:
                    // Returns 0 for a missing or unreadable file, so no space is reserved and
                    // nothing is drawn.
                    if (!File.Exists(line.Text)) return 0f;
                    try
                    {
                        using (var img = Image.FromFile(line.Text))
                        {
                            float logoW = MmToHundredths(line.ImageWidthMm ?? 26f);
                            float logoH = logoW * img.Height / img.Width;
                            return logoH + (8f * scale);
                        }
                    }
                    catch { return 0f; }
                // The extra 8 times scale equals two leadings of 4 times scale each, and the 4
                // units match the padding in totalRowHeight.
                case ReceiptLineType.Total:
                    // The rule's leading, the row at the starting font size and the leading after.
                    using (var f = MakeFont(family, line.FontSize * scale, line.Bold ? FontStyle.Bold : bodyStyle))
                        return f.GetHeight(g) + 4f + 8f * scale;
                // Each of these types takes a single line of the 9-point body font plus 8 units,
                // whatever their content; KeyValue keys are drawn bold at the same size.
                case ReceiptLineType.KeyValue:
                case ReceiptLineType.TableHeader:
                case ReceiptLineType.TableRow:
                    using (var f = MakeFont(family, 9f * scale, bodyStyle))
                        return f.GetHeight(g) + 8f;
            }
            // Header, SubHeader, Separator and Space use fixed estimates, not measurements.
            return EstimateHeight(line, scale);
        }

        /// <summary>
        /// Fixed heights for types that are not measured, also used to size the header highlight
        /// band. Example: at scale 0.954 a Header is 22 * 0.954 + 6 = 26.99 and a SubHeader is 15 *
        /// 0.954 + 4 = 18.31.
        /// </summary>
        private static float EstimateHeight(ReceiptLine line, float scale)
        {
            switch (line.Type)
            {
                case ReceiptLineType.Header: return (22f * scale) + 6f;
                case ReceiptLineType.SubHeader: return (15f * scale) + 4f;
                case ReceiptLineType.Badge: return (15f * scale) + 6f;
                case ReceiptLineType.Total: return 26f * scale;
                case ReceiptLineType.Separator: return 10f;
                case ReceiptLineType.Space: return 8f;
                default: return 16f;
            }
        }
    }
}
