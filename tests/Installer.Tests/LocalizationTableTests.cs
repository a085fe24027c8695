/*
 * Parses small inline CSV tables and checks lookups, fallbacks, formatting and language
 * resolution.
 */
using System.Globalization;
using MelsaNo.Localization;
using Xunit;

namespace MelsaNo.Tests;

public class LocalizationTableTests
{
    [Fact]
    public void Parse_reads_quoted_cells_and_a_bom_and_skips_comment_and_blank_rows()
    {
        // The BOM is dropped so "key" is seen as the header; the "#" row and blank line are
        // skipped, " a " is trimmed to "a", and the quoted cell keeps its comma, doubled quotes
        // and newline.
        LocalizationTable table = LocalizationTable.Parse("\uFEFFkey,en,nl\r\n# note,x,y\n\n a ,\"one, \"\"two\"\"\nthree\",\nb,B,\"\"");
        Assert.Equal(["a", "b"], table.Keys);
        Assert.True(table.Has("b"));
        Assert.False(table.Has("# note"));
        Assert.Equal("one, \"two\"\nthree", table.Get("en", "a"));
        // GetExact gives null for an empty cell, where Get would fall back to English.
        Assert.Null(table.GetExact("nl", "a"));
        Assert.Null(table.GetExact("nl", "b"));
        Assert.Equal("B", table.GetExact("en", "b"));
    }

    [Theory]
    [InlineData("id,en\na,b")]
    [InlineData("key,en\na,b,c")]
    [InlineData("key,en\na,b\na,c")]
    public void Parse_rejects_a_missing_header_a_wrong_column_count_and_a_duplicate_key(string csv)
    {
        // The header must start with "key", each row needs exactly one cell per column, and a key
        // may appear once.
        Assert.Throws<FormatException>(() => LocalizationTable.Parse(csv));
    }

    [Fact]
    public void Get_falls_back_to_english_then_to_the_key_and_formats_in_the_invariant_culture()
    {
        LocalizationTable table = LocalizationTable.Parse("key,en,nl\nfree,{0} GB,\nhi,hello,hallo\n");
        CultureInfo culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        // de-DE would write 1,5; "1.5" shows invariant formatting, and the empty nl cell falls
        // back to "{0} GB".
        try { Assert.Equal("1.5 GB", table.Get("nl", "free", 1.5)); }
        finally { CultureInfo.CurrentCulture = culture; }
        Assert.Equal("hallo", table.Get("nl", "hi"));
        Assert.Equal("hello", table.Get("ja", "hi"));
        // A key absent from the table comes back as itself.
        Assert.Equal("missing", table.Get("nl", "missing"));
    }

    [Fact]
    public void Resolve_takes_the_choice_then_the_system_language_then_english()
    {
        Assert.Equal("de", LocalizationTable.Resolve("de", "fr"));
        Assert.Equal("fr", LocalizationTable.Resolve("", "fr"));
        // Both a null choice and "iv" as the system language are passed over, leaving "en".
        Assert.Equal("en", LocalizationTable.Resolve(null, "iv"));
        Assert.False(LocalizationTable.IsSupported(null));
        Assert.Equal("日本語", LocalizationTable.NativeName("ja"));
        // An unknown code is returned as given.
        Assert.Equal("xx", LocalizationTable.NativeName("xx"));
    }
}
