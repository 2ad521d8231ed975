using System;
using System.IO;
using DiscUtils.Streams;

namespace Torrenix.Vhd {
    // The kinds of VHD file that can be created
    public enum VhdType {
        Fixed
    }

    // An open VHD file
    public sealed class DiskInfo {
        internal DiscUtils.Vhd.Disk Disk;
    }

    // Writes VHD files; DiscUtils lays out the format
    public static class VhdFile {
        // Creates the VHD file 'fileName' holding 'sectors' 512-byte sectors; a fixed file has no parent
        public static void CreateVhd(VhdType type, uint sectors, String fileName, String parentFileName, DiskInfo info) {
            info.Disk = DiscUtils.Vhd.Disk.InitializeFixed(new FileStream(fileName, FileMode.Create), Ownership.Dispose, sectors * 512L);
        }

        // Writes 'count' sectors from 'data' at 'sector'
        public static void WriteVhd(DiskInfo info, uint sector, uint count, byte[] data) {
            info.Disk.Content.Position = sector * 512L;
            info.Disk.Content.Write(data, 0, (int)count * 512);
        }

        // Closes the file
        public static void CloseVhd(DiskInfo info) {
            info.Disk?.Dispose();
        }
    }
}
