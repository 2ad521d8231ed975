using System;
using System.Threading;
using Torrenix.VmdkConvert;

// Converts args[0] (VMDK) to args[1] (fixed VHD) on a worker thread; Ctrl+C cancels
VmdkConverter Converter = new VmdkConverter();
Exception Error = null;
Thread Worker = new Thread(() => {
    try {
        Converter.Convert(args[0], args[1]);
    } catch (Exception e) {
        Error = e;
    }
});
Console.CancelKeyPress += (sender, e) => {
    e.Cancel = true;
    Converter.CancelConvert();
};
Worker.Start();

// Report progress until the worker ends
while (!Worker.Join(500)) {
    Console.WriteLine($"{Converter.ConvertedSectors}/{Converter.TotalSectors} sectors, {Converter.SecondsPerSector:E2} s/sector");
}
Console.WriteLine(Error != null ? "Error: " + Error.Message : Converter.Aborted ? "Cancelled" : "Finished");
