namespace CalnoLor.Native.Services;

/// <summary>
/// Code 128 (code set B) encoder for the invoice barcode.
/// </summary>
public static class Code128
{
    // Element widths of each symbol value 0..106 (bar, space, bar, ...); 106 is the stop.
    private static readonly string[] Patterns =
    {
        "212222", "222122", "222221", "121223", "121322", "131222", "122213", "122312", "132212", "221213",
        "221312", "231212", "112232", "122132", "122231", "113222", "123122", "123221", "223211", "221132",
        "221231", "213212", "223112", "312131", "311222", "321122", "321221", "312212", "322112", "322211",
        "212123", "212321", "232121", "111323", "131123", "131321", "112313", "132113", "132311", "211313",
        "231113", "231311", "112133", "112331", "132131", "113123", "113321", "133121", "313121", "211331",
        "231131", "213113", "213311", "213131", "311123", "311321", "331121", "312113", "312311", "332111",
        "314111", "221411", "431111", "111224", "111422", "121124", "121421", "141122", "141221", "112214",
        "112412", "122114", "122411", "142112", "142211", "241211", "221114", "413111", "241112", "134111",
        "111242", "121142", "121241", "114212", "124112", "124211", "411212", "421112", "421211", "212141",
        "214121", "412121", "111143", "111341", "131141", "114113", "114311", "411113", "411311", "113141",
        "114131", "311141", "411131", "211412", "211214", "211232", "2331112"
    };

    private const int StartB = 104;
    private const int Stop = 106;

    /// <summary>
    /// The module widths of the whole symbol (start B, data, check symbol, stop), starting with a
    /// bar and alternating bar/space, without quiet zones. Null for null or empty text, or text
    /// outside ASCII 32..127.
    /// </summary>
    public static int[]? Encode(string? text)
    {
        if (string.IsNullOrEmpty(text)) return null;

        var values = new int[text!.Length + 3];
        values[0] = StartB;
        int checksum = StartB;
        for (int i = 0; i < text.Length; i++)
        {
            int c = text[i];
            if (c < 32 || c > 127) return null;
            values[i + 1] = c - 32;
            checksum += (c - 32) * (i + 1);
        }
        values[text.Length + 1] = checksum % 103;
        values[text.Length + 2] = Stop;

        var widths = new int[values.Length * 6 + 1];
        int n = 0;
        foreach (int v in values)
            foreach (char w in Patterns[v])
                widths[n++] = w - '0';
        return widths;
    }
}
