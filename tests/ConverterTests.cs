/*
 * Runs VmdkConverter on VMDK inputs and checks the VHD bytes, progress counters, cancellation and
 * failures. xUnit builds a new instance for each test, so each test gets its own converter and
 * temporary directory, which Dispose deletes. Convert builds the expected image: sparse.vmdk's
 * data, then flat bytes, then zeros, then the 512-byte footer. Progress and cancel tests convert
 * large ZERO disks on a worker thread while polling the converter.
 */
using System;
using System.IO;
using System.Threading;
using Torrenix.VmdkConvert;
using Xunit;

public sealed class ConverterTests : IDisposable {
    private readonly String _Dir = Directory.CreateTempSubdirectory().FullName;
    private readonly VmdkConverter _Converter = new VmdkConverter();

    private String Output => Path.Combine(_Dir, "out.vhd");

    public void Dispose() {
        Directory.Delete(_Dir, true);
    }

    private String Write(String name, String text) {
        File.WriteAllText(Path.Combine(_Dir, name), text);
        return Path.Combine(_Dir, name);
    }

    // Converts 'source'; the VHD must hold sparse.vmdk's data, 'flat', zeros to 'sectors', a fixed disk's footer
    private void Convert(String source, int sectors, byte[] flat) {
        _Converter.Convert(source, Output);
        byte[] Vhd = File.ReadAllBytes(Output), Data = new byte[sectors * 512];
        // sparse.vmdk: qemu-img's copy of 2500 sectors, zero but in grains 1, 10 and 19
        for (int Offset = 0; Offset < 2500 * 512; Offset++) {
            // Only 64 KiB blocks whose index modulo 9 is 1 hold data; for example, offset 65536 is
            // in block 1 and holds 65536 % 253 + 1 = 10.
            Data[Offset] = (byte)((Offset / 65536) % 9 == 1 ? Offset % 253 + 1 : 0);
        }
        flat.CopyTo(Data, 2500 * 512);
        // Data starts zeroed, so a trailing ZERO extent needs no fill; the footer is sliced off
        // first.
        Assert.Equal(Data, Vhd[..^512]);
        Assert.Equal("conectix"u8.ToArray(), Vhd[^512..^504]);
        // Footer byte 63 ends the big-endian disk type field, where 2 means fixed.
        Assert.Equal(2, Vhd[^449]);
        Assert.Equal(_Converter.TotalSectors, _Converter.ConvertedSectors);
    }

    [Fact]
    public void ConvertsSparseVmdk() {
        Convert(Path.Combine(AppContext.BaseDirectory, "sparse.vmdk"), 2500, new byte[0]);
    }

    [Fact]
    public void ConvertsDescriptorWithSparseFlatAndZeroExtents() {
        File.Copy(Path.Combine(AppContext.BaseDirectory, "sparse.vmdk"), Path.Combine(_Dir, "s.vmdk"));
        byte[] Flat = new byte[302 * 512];
        new Random(1).NextBytes(Flat);
        File.WriteAllBytes(Path.Combine(_Dir, "flat.bin"), Flat);
        // The FLAT extent starts 2 sectors into flat.bin, so its 300 sectors are Flat[1024..];
        // 2500 + 300 + 100 gives 2900.
        Convert(Write("d.vmdk", "RW 2500 SPARSE \"s.vmdk\"\nRW 300 FLAT \"flat.bin\" 2\nRW 100 ZERO"), 2900, Flat[1024..]);
    }

    // Converts a ZERO disk of 'sectors' on another thread
    private Thread Start(int sectors) {
        String Source = Write("z.vmdk", "RW " + sectors + " ZERO");
        Thread Worker = new Thread(() => _Converter.Convert(Source, Output));
        Worker.Start();
        return Worker;
    }

    [Fact]
    public void ReportsProgress() {
        Assert.False(_Converter.IsRunning);
        Thread Worker = Start(200000);
        // ConvertedSectors must never fall between polls or pass the total.
        for (uint Last = 0; Worker.IsAlive; Last = _Converter.ConvertedSectors) {
            Assert.InRange(_Converter.ConvertedSectors, Last, 200000u);
        }
        Assert.Equal(200000u, _Converter.ConvertedSectors);
        Assert.InRange(_Converter.SecondsPerSector, double.Epsilon, 1);
    }

    [Fact]
    public void CancelDeletesOutput() {
        Thread Worker = Start(2000000);
        // Cancelling only once the total is known makes the cancel land mid-conversion.
        SpinWait.SpinUntil(() => _Converter.TotalSectors > 0);
        _Converter.CancelConvert();
        Worker.Join();
        Assert.True(_Converter.Aborted);
        Assert.True(_Converter.ConvertedSectors < _Converter.TotalSectors);
        Assert.False(File.Exists(Output));
    }

    [Fact]
    public void MissingOrNonVmdkSourceThrows() {
        Assert.Throws<FileNotFoundException>(() => _Converter.Convert(Path.Combine(_Dir, "none"), Output));
        Assert.False(_Converter.IsRunning);
        // These are text with no extent lines, a SPARSE extent naming a file without the KDMV
        // magic, and an unsupported extent type.
        foreach (String Text in new[] { "not a disk", "RW 9 SPARSE \"a.vmdk\"", "RW 9 SESPARSE \"a.vmdk\"" }) {
            Assert.Throws<InvalidDataException>(() => _Converter.Convert(Write("a.vmdk", Text), Output));
        }
        Assert.False(File.Exists(Output));
        // The FLAT extent names its own short descriptor, so reading 9 sectors runs past its end.
        Assert.Throws<EndOfStreamException>(() => _Converter.Convert(Write("b.vmdk", "RW 9 FLAT \"b.vmdk\""), Output));
        // Opening with FileShare.None succeeds only if no handle to the output is still open.
        File.Open(Output, FileMode.Open, FileAccess.Read, FileShare.None).Dispose();
    }
}
