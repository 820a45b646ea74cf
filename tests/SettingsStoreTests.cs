/*
 * Saves and reloads print and appearance settings through their JSON stores in a temporary folder.
 * It then checks that a missing file, a truncated file or a JSON null gives default settings
 * rather than an error.
 */
using System.IO;
using CalnoLor.Native.Services;
using Xunit;

namespace CalnoLor.Native.Tests;

public class SettingsStoreTests
{
    [Fact]
    public void PrintAndAppearanceSettingsKeepWhatWasSaved()
    {
        using var temp = new TempFolder();
        var print = new PrinterSettings { CashPrinter = "POS-80", DefaultOrderType = "delivery", PrintBarcode = false, CallsFilePath = @"D:\calls\call.json" };
        // The layout is stored under the printer name, and the reload below reads it back from
        // LayoutByPrinter by that key.
        print.GetLayoutForPrinter("POS-80").PaperWidthMm = 58;
        new PrintSettingsStore(temp.Path).Save(print);
        new AppearanceSettingsStore(temp.Path).Save(new AppearanceSettings { AccentColorHex = "#FF0000", BaseFontSize = 15, CardShadowEnabled = false });

        var p = new PrintSettingsStore(temp.Path).Load();
        Assert.Equal(("POS-80", "delivery", false, @"D:\calls\call.json", 58.0),
            (p.CashPrinter, p.DefaultOrderType, p.PrintBarcode, p.CallsFilePath, p.LayoutByPrinter["POS-80"].PaperWidthMm));
        var a = new AppearanceSettingsStore(temp.Path).Load();
        Assert.Equal(("#FF0000", 15.0, false), (a.AccentColorHex, a.BaseFontSize, a.CardShadowEnabled));
    }

    [Fact]
    public void AMissingOrBrokenFileGivesTheDefaults()
    {
        using var temp = new TempFolder();
        Assert.Equal("dine-in", new PrintSettingsStore(temp.Path).Load().DefaultOrderType);
        Assert.Equal("#0178F9", new AppearanceSettingsStore(temp.Path).Load().AccentColorHex);

        // Cut off in the middle of a value, so the file is not valid JSON.
        File.WriteAllText(temp.File("print-settings.json"), "{\"CashPrinter\": ");
        // Valid JSON, but a null rather than an object.
        File.WriteAllText(temp.File("appearance-settings.json"), "null");
        var p = new PrintSettingsStore(temp.Path).Load();
        // Broken JSON falls back to the defaults: no cash printer, and barcodes on.
        Assert.Equal((null, true), (p.CashPrinter, p.PrintBarcode));
        // A JSON null also gives the defaults, here a base font size of 13.
        Assert.Equal(13.0, new AppearanceSettingsStore(temp.Path).Load().BaseFontSize);
    }
}
