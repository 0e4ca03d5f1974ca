using System.Collections.Generic;
using System.IO;
using System.Linq;
using DexInspector;
using DexInspector.DexStructs;
using DexInspector.DexStructs.Code;
using Xunit;

namespace Security.Tests;

// DexParser/DexFile used the way CalrivioDexParser (CALRIVIO.Parsers.Android) uses them.
public class DexTests
{
    static byte[] Sample() => File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "data", "sample.dex"));

    static DexFile Load(byte[] bytes)
    {
        using DexParser parser = new();
        return parser.LoadFromStream(new MemoryStream(bytes), false);
    }

    [Fact]
    public void BrokenFilesAreRefused()
    {
        var flipped = Sample();
        flipped[401] ^= 1; // last letter of "nativeCall"
        using (var dex = Load(flipped))
            Assert.Equal(DexError.ERR_BAD_CHECKSUM, Assert.IsType<DexException>(Assert.Single(dex.LoadingErrors)).EC);

        // A file cut to 400 bytes still loads and reports the truncation as its only error.
        using (var dex = Load(Sample()[..400]))
            Assert.Equal(DexError.ERR_CUTTED, Assert.IsType<DexException>(Assert.Single(dex.LoadingErrors)).EC);

        var oldVersion = Sample();
        // Byte 6 is the last digit of the version in the magic. This version makes loading return
        // null instead of a file with errors.
        oldVersion[6] = (byte)'4';
        Assert.Null(Load(oldVersion));
    }

    [Fact]
    public void HiddenApiMapEntryIsAccepted()
    {
        var bytes = Sample();
        bytes[0x22d] = 0xF0; // the map_list's own entry (type 0x1000) becomes hiddenapi_class_data_item
        // Without this the edit would fail the checksum. The checksum is Adler-32 over everything
        // from offset 12, past the magic and the checksum field, stored little-endian at offset 8.
        uint a = 1, b = 0;
        foreach (var x in bytes[12..])
        {
            a = (a + x) % 65521;
            b = (b + a) % 65521;
        }
        BitConverter.TryWriteBytes(bytes.AsSpan(8), b << 16 | a);
        using var dex = Load(bytes);
        Assert.Empty(dex.LoadingErrors);
    }

    [Fact]
    public void MethodCodeDisassembles()
    {
        using var dex = Load(Sample());
        var init = dex.GetClass("LHello;").DMethods.Single(x => x.Code != null);
        using var code = init.Code.GetBytecode();
        var insns = new List<(Bytecode, string)>();
        while (!code.IsEnd)
        {
            var insn = code.Parse(code.ReadInsn());
            insns.Add((insn.Code, insn.FormatWith(dex)));
        }
        Assert.Equal(new[] { Bytecode.InvokeDirect, Bytecode.ReturnVoid }, insns.Select(x => x.Item1));
        Assert.Equal("invoke-direct r0, Landroid/app/Activity;<init>()V", insns[0].Item2);
    }
}
