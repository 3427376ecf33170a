using System.Text;
using telmerel.PantographManager.Services;

namespace telmerel.PantographManager.Tests;

public class MetadataRuleTests
{
    /// <summary>
    /// The extractor uses the same NameParser rules that the last test checks on file names.
    /// </summary>
    private static readonly MetadataExtractor Extractor = new(new NameParser());

    private static DesignMetadata? FromSsd(string text) => Extractor.ExtractFromSsd(new MemoryStream(Encoding.UTF8.GetBytes(text)));

    [Fact]
    public void Ssd_name_and_comment_give_pattern_and_designer()
    {
        var plain = FromSsd(DesignFiles.Ssd("Morning Glory", "Quilt Book Two", "second line"))!;
        // The embedded name becomes the pattern as it stands, and only the first comment line
        // becomes the designer.
        Assert.Equal(("Morning Glory", "Morning Glory", "Quilt Book Two"), (plain.EmbeddedName, plain.PatternName, plain.DesignerName));

        var coded = FromSsd(DesignFiles.Ssd("ABC1X12345 FANCY FEATHERS"))!;
        Assert.Equal(("ABC1X12345", "Fancy Feathers", "Unknown"), (coded.ProductCode, coded.PatternName, coded.DesignerName));

        // A :NAME section that comes after :POINTSEQUENCE is not read, so the result is null; the
        // missing file also gives null instead of throwing.
        Assert.Null(FromSsd(":POINTSEQUENCE\n0 0\n:NAME\nToo Late\n"));
        Assert.Null(Extractor.ExtractFromSsd("/no/such/file.ssd"));
    }

    [Fact]
    public void Legacy_mqc_suffix_names_the_designer_and_vendor()
    {
        var mqc = FromSsd(":NAME\nLeaf Swirl - MQC\n:POINTSEQUENCE\n")!;
        Assert.Equal(("Leaf Swirl", "MQC", "MQC"), (mqc.PatternName, mqc.DesignerName, mqc.Vendor));
    }

    [Fact]
    public void Recognised_comment_formats_fill_designer_copyright_vendor_and_website()
    {
        var urban = FromSsd(DesignFiles.Ssd("Swirl", "COPYRIGHT (c) 2020 Pattern Owner", "FEATHER BOOK:", "Formatted by Urban Elementz",
            "Visit https://urbanelementz.com/designs"))!;
        Assert.Equal(("Feather Book", "COPYRIGHT (c) 2020 Pattern Owner", "Urban Elementz", "https://urbanelementz.com/designs"),
            (urban.DesignerName, urban.Copyright, urban.Vendor, urban.Website));

        var zeigler = FromSsd(DesignFiles.Ssd("Bloom", "Bloom Series by Zeigler"))!;
        Assert.Equal(("Bloom Series by Zeigler", "Jess Zeigler"), (zeigler.DesignerName, zeigler.Copyright));
    }

    [Fact]
    public void Qli_no_info_lines_are_the_comment()
    {
        // Lines starting "NO INFO " make up the comment, and the empty one adds nothing. With no
        // name line, the pattern is empty and the first comment line is the designer.
        var qli = Extractor.ExtractFromQli(new MemoryStream(Encoding.UTF8.GetBytes("QLI 1\nNO INFO Garden Book\nNO INFO \nPOS 0 0\n")))!;
        Assert.Equal(("", "Garden Book"), (qli.PatternName, qli.DesignerName));
        Assert.Null(Extractor.ExtractFromQli(new MemoryStream(Encoding.UTF8.GetBytes("QLI 1\nPOS 0 0\n"))));
    }

    [Fact]
    public void Name_parser_splits_code_designer_variant_and_version()
    {
        var parser = new NameParser();
        // Trailing version numbers and the extension are dropped and underscores become spaces;
        // with no known designer in the name, the designer is "Unknown".
        Assert.Equal(new ParsedDesignName("Fancy Feather (Right)", "Unknown", "ABC12345", null), parser.Parse("ABC12345-Fancy_Feather (right)_1_2.ssd"));
        Assert.Equal(new ParsedDesignName("Leaf Swirl", "Unknown", null, "two-nose right"), parser.Parse("leaf swirl (two-nose right).ssd"));
        Assert.Equal(new ParsedDesignName("Ocean Wave", "MQC", null, null), parser.Parse("Ocean_Wave_1_1_0_X_GG - mqc.zip"));

        parser.AddDesigner("Jane Doe");
        // Adding a name that differs from a known designer only by case adds no new entry, so the
        // list still holds two names, with the existing "MQC" first.
        parser.AddDesigner("mqc");
        Assert.Equal(["MQC", "Jane Doe"], parser.KnownDesigners);
        Assert.Equal("Jane Doe", parser.Parse("Hearts - Jane Doe.ssd").DesignerName);
    }
}
