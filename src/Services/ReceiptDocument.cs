using System.Collections.Generic;

namespace CalnoLor.Native.Services;

/// <summary>
/// A receipt as a list of lines, printed in order by <see cref="ReceiptPrinter"/>.
/// </summary>
public class ReceiptDocument
{
    public List<ReceiptLine> Lines { get; } = new();
}

public enum ReceiptLineType
{
    Header,
    SubHeader,
    Badge,
    KeyValue,
    Box,
    Text,
    FooterText,
    Barcode,
    FooterImage,
    Separator,
    Space,
    ItemsHeader,
    ItemRow,
    TableHeader,
    TableRow,
    Total
}

/// <summary>
/// One receipt line. Which fields are read depends on <see cref="Type"/>.
/// </summary>
public class ReceiptLine
{
    public ReceiptLineType Type { get; set; }

    /// <summary>The text; the data to encode for Barcode and the file path for FooterImage.</summary>
    public string? Text { get; set; }

    /// <summary>Size in pt for Header, SubHeader, Badge, Text, FooterText and Total.</summary>
    public float FontSize { get; set; } = 9f;

    public bool Bold { get; set; }

    /// <summary>KeyValue and Total.</summary>
    public string? Key { get; set; }
    public string? Value { get; set; }

    /// <summary>Box.</summary>
    public string? BoxTitle { get; set; }

    /// <summary>ItemsHeader and ItemRow: name, quantity, unit price, total.</summary>
    public string? Col1 { get; set; }
    public string? Col2 { get; set; }
    public string? Col3 { get; set; }
    public string? Col4 { get; set; }

    /// <summary>TableHeader and TableRow: cell texts and their shares of the width.</summary>
    public string[]? Cells { get; set; }
    public float[]? Weights { get; set; }

    /// <summary>FooterText: a .ttf/.otf file, or null for the layout's font.</summary>
    public string? FontFilePath { get; set; }

    /// <summary>FooterImage: width in mm; null means 26 mm.</summary>
    public float? ImageWidthMm { get; set; }
}
