using System;
using System.IO;
using System.Linq;
using System.Reflection;
using TagSourceLibrary.Data;
using TWCatTagProvider;
using Xunit;

// The readers share static state (the XPath navigator, the tag converter), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TWCatTagProvider.Tests
{
    /// <summary>
    /// Reads sources through TagsSource as the example (the host's part) does.
    /// </summary>
    public class TagsSourceTests
    {
        private static Tag[] Read(string configPath, string sourceName, out TagsSource source)
        {
            // The example's config names its files relative to the project's root.
            string root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "example", "config.xml")))
                root = Path.GetDirectoryName(root);
            Directory.SetCurrentDirectory(root);
            source = new TagsSource { ConfigPath = configPath, SourceName = sourceName };
            return source.ReadTags();
        }

        private static string WriteConfig(string sources)
        {
            string path = Path.Combine(Path.GetTempPath(), "twcat-test-config.xml");
            File.WriteAllText(path, "<Sources>" + sources + "</Sources>");
            return path;
        }

        private static Tag Find(Tag[] tags, string name)
        {
            return tags.Single(t => t.SourceName == name);
        }

        [Fact]
        public void TpyFileGivesItsTags()
        {
            Tag[] tags = Read("example/config.xml", "Tpy", out TagsSource source);

            Assert.Equal(TagType.MBool, Find(tags, "MAIN.bStart").Type);
            Assert.Equal(TagType.MLInt, Find(tags, "MAIN.nCount").Type);
            Assert.Equal(TagType.MDouble, Find(tags, "MAIN.fTemp").Type);
            Assert.Equal(TagType.MEString, Find(tags, "MAIN.sName").Type);
            Assert.Contains("MAIN.sName:20", Find(tags, "MAIN.sName").CommUrl);
            Assert.Equal(4, Find(tags, "MAIN.aValues[?]").Size);
            Tag grid = tags.Single(t => t.SourceName.StartsWith("MAIN.aGrid["));
            Assert.EndsWith(",?]", grid.SourceName);
            Assert.Equal(3, grid.Size);
            Assert.Equal(TagType.MLInt, Find(tags, "MAIN.eMode").Type);
            foreach (string name in new[] { "MAIN.stAxis1", "MAIN.stAxis2" })
            {
                Assert.Equal(TagType.MStructure, Find(tags, name).Type);
                Assert.Equal("ST_AXIS", Find(tags, name).StructureName);
            }
            foreach (string name in new[] { "MAIN.stLink", "MAIN.pValue", "MAIN.fbTimer" })
                Assert.Equal(TagType.MCloadURL, Find(tags, name).Type);
            // The symbol of an undescribed type gives no tag, and the others still come.
            Assert.Equal(12, tags.Length);

            Structure axis = Assert.Single(source.Structures).Value;
            Assert.Equal(new[] { "nPos", "fSpeed", "sLabel" }, axis.Members.Select(m => m.Name));
            Assert.Equal(new[] { TagType.Int, TagType.Float, TagType.String }, axis.Members.Select(m => m.Type));
            Assert.Equal("sLabel:20", axis["sLabel"].CommUrl);
        }

        [Fact]
        public void TpyStructuresNestHoldArraysAndFallBackToCloudUrls()
        {
            string tpy = Path.Combine(Path.GetTempPath(), "twcat-test.tpy");
            File.WriteAllText(tpy, @"<PlcProjectInfo><DataTypes>
  <DataType><Name Decoration='D_IN'>ST_In</Name><SubItem><Name>n</Name><Type>INT</Type></SubItem>
    <SubItem><Name>a</Name><Type Decoration='D_ARR'>ARRAY [1..2] OF STRING(8)</Type></SubItem></DataType>
  <DataType><Name Decoration='D_OUT'>ST_Out</Name><SubItem><Name>b</Name><Type>BOOL</Type></SubItem>
    <SubItem><Name>stIn</Name><Type Decoration='D_IN'>ST_In</Type></SubItem></DataType>
  <DataType><Name>ARRAY [1..2] OF STRING(8)</Name><Type>STRING(8)</Type>
    <ArrayInfo><LBound>1</LBound><Elements>2</Elements></ArrayInfo></DataType>
  <DataType><Name Decoration='D_A'>ST_A</Name><SubItem><Name>b</Name><Type Decoration='D_B'>ST_B</Type></SubItem>
    <SubItem><Name>b2</Name><Type Decoration='D_B'>ST_B</Type></SubItem></DataType>
  <DataType><Name Decoration='D_B'>ST_B</Name><SubItem><Name>a</Name><Type Decoration='D_A'>ST_A</Type></SubItem>
    <SubItem><Name>v</Name><Type Decoration='D_V'>ARRAY [0..2] OF INT</Type></SubItem></DataType>
  <DataType><Name>ARRAY [0..2] OF INT</Name><Type>INT</Type>
    <ArrayInfo><LBound>0</LBound><Elements>3</Elements></ArrayInfo></DataType>
  <DataType><Name>ARRAY [0..1,0..1] OF ST_B</Name><Type Decoration='D_B'>ST_B</Type>
    <ArrayInfo><LBound>0</LBound><Elements>2</Elements></ArrayInfo><ArrayInfo><LBound>0</LBound><Elements>2</Elements></ArrayInfo></DataType>
</DataTypes><Symbols>
  <Symbol><Name>MAIN.stOut</Name><Type Decoration='D_OUT'>ST_Out</Type></Symbol>
  <Symbol><Name>MAIN.stA</Name><Type Decoration='D_A'>ST_A</Type></Symbol>
  <Symbol><Name>MAIN.aB</Name><Type Decoration='D_AB'>ARRAY [0..1,0..1] OF ST_B</Type></Symbol>
  <Symbol><Name>MAIN.x</Name><Type>T_UNDESCRIBED</Type></Symbol>
</Symbols></PlcProjectInfo>");

            Tag[] tags = Read(WriteConfig("<Source Name='T' IP='False' FullPathSourceFile='" + tpy + "'/>"), "T", out TagsSource source);

            // A structure holding a structure is split into its members; the inner one is a tag.
            Assert.Equal(TagType.MBool, Find(tags, "MAIN.stOut.b").Type);
            Assert.Equal("ST_IN", Find(tags, "MAIN.stOut.stIn").StructureName);
            // An array member of a last-level structure gives one member per element, from its
            // lower bound to its upper bound, each at its element's address.
            Assert.Equal(new[] { "n", "a_1_", "a_2_" }, source.Structures["ST_IN"].Members.Select(m => m.Name));
            Assert.Equal("a[2]:8", source.Structures["ST_IN"]["a_2_"].CommUrl);
            // A type the file does not describe has no members: a cloud URL tag.
            Assert.Equal(TagType.MCloadURL, Find(tags, "MAIN.x").Type);
            // A structure met again in its own chain is a pointer, however often the chain
            // branches.
            Assert.Equal(TagType.MCloadURL, Find(tags, "MAIN.stA.b2.a").Type);
            // A member array in an array of structures keeps both in its target name.
            Assert.Equal("MAIN.aB_%%i0%%_%%i1%%_.v", Find(tags, "MAIN.aB[%%i0%%,%%i1%%].v[?]").TargetName);
        }

        [Fact]
        public void TmcFileGivesItsTags()
        {
            Tag[] tags = Read("example/config.xml", "Tmc", out TagsSource source);

            Assert.Equal(TagType.MBool, Find(tags, "GVL.bStart").Type);
            Assert.Equal(TagType.MDouble, Find(tags, "GVL.fTemp").Type);
            Assert.Contains("GVL.sName:20", Find(tags, "GVL.sName").CommUrl);
            Assert.Equal(4, Find(tags, "GVL.aValues[?]").Size);
            Assert.Equal(3, tags.Single(t => t.SourceName.StartsWith("GVL.aGrid[")).Size);
            Assert.Equal(TagType.MLInt, Find(tags, "GVL.eMode").Type);
            Assert.Equal("ST_AXIS", Find(tags, "GVL.stAxis2").StructureName);
            foreach (string name in new[] { "GVL.stLink", "GVL.pValue", "GVL.fbTimer" })
                Assert.Equal(TagType.MCloadURL, Find(tags, name).Type);
            // Each module gives its own symbols.
            Assert.Equal(TagType.MLInt, Find(tags, "GVL2.nLevel").Type);
            Assert.Equal(13, tags.Length);
            Assert.Equal(new[] { "nPos", "fSpeed", "sLabel", "aLimit_1_", "aLimit_2_" },
                Assert.Single(source.Structures).Value.Members.Select(m => m.Name));
        }

        [Fact]
        public void ControllerGivesItsTags()
        {
            Environment.SetEnvironmentVariable("ADS_SYMBOL_FILE", "example/controller.txt");
            Tag[] tags = Read("example/config.xml", "Online", out TagsSource source);

            Assert.Equal(TagType.MBool, Find(tags, "MAIN.bStart").Type);
            Assert.Equal(TagType.MLInt, Find(tags, "MAIN.nCount").Type);
            Assert.Contains("MAIN.sName:21", Find(tags, "MAIN.sName").CommUrl);
            Assert.Equal(4, Find(tags, "MAIN.aValues[?]").Size);
            Assert.Equal(TagType.MStructure, Find(tags, "MAIN.stAxis").Type);
            // The structure's members are in its layout, not tags of their own.
            Assert.Equal(5, tags.Length);
            Assert.Equal(new[] { "nPos", "fSpeed", "nTicks" }, source.Structures["ST_Axis"].Members.Select(m => m.Name));
            // A member of a type the plug-in does not know takes the PLC type of its ADS datatype
            // (a 64-bit integer is a LINT, which the tags carry as a string).
            Assert.Equal(new[] { TagType.Int, TagType.Float, TagType.String },
                source.Structures["ST_Axis"].Members.Select(m => m.Type));
            // A failed lookup of another assembly is not answered with the ADS client.
            Assert.Throws<FileNotFoundException>(() => Assembly.Load("NoSuchAssembly"));
        }

        [Fact]
        public void ControllerAddressRules()
        {
            Environment.SetEnvironmentVariable("ADS_SYMBOL_FILE", "example/controller.txt");
            string config = WriteConfig(
                "<Source Name='Hex' IP='True' DriverStation='127.0.0.1.1.1:0x321'/>" +
                "<Source Name='Other' IP='True' DriverStation='127.0.0.1.1.1:2'/>" +
                "<Source Name='Bad' IP='True' DriverStation='127.0.0.1.1.1:abc'/>");

            Assert.Equal(5, Read(config, "Hex", out _).Length);
            // Runtime 2 is port 811, where this controller is not.
            Assert.Empty(Read(config, "Other", out _));
            Assert.Null(Read(config, "Bad", out _));
        }
    }
}
