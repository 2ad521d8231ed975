using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Torrenix.Vmdk {
    // An open VMDK disk
    public sealed class DiskInfo {
        // Number of 512-byte sectors in the virtual disk
        public uint Capacity { get; internal set; }

        // The extents holding the disk's sectors, in order
        internal List<Extent> Extents = new List<Extent>();
    }

    // A run of the disk's sectors; sizes and offsets in sectors, GrainSize 0 unless SPARSE, no File if ZERO
    internal sealed class Extent {
        public long Sectors, Offset, GrainSize, GrainDirectory, TableEntries;
        public FileStream File;
    }

    // Reads VMDK disks: a sparse extent file, or a descriptor naming SPARSE, FLAT, VMFS and ZERO extents
    public static class VmdkFile {
        // Opens the VMDK file 'fileName' into 'info'
        public static void OpenVmdk(String fileName, DiskInfo info) {
            byte[] Magic = new byte[4];
            using (FileStream Stream = File.OpenRead(fileName)) {
                Stream.ReadAtLeast(Magic, 4, false);
            }

            if (Encoding.ASCII.GetString(Magic) == "KDMV") {
                // A sparse extent file holds the whole disk
                AddExtent(info, fileName, "SPARSE", 0, 0);
            } else {
                // Else a descriptor names the extents, one a line, whose files lie beside it
                String Folder = Path.GetDirectoryName(Path.GetFullPath(fileName));
                foreach (Match Line in Regex.Matches(File.ReadAllText(fileName),
                    "^\\s*(?:RW|RDONLY|NOACCESS)\\s+(\\d+)\\s+(\\w+)(?:\\s+\"([^\"]*)\"(?:\\s+(\\d+))?)?", RegexOptions.Multiline)) {
                    AddExtent(info, Path.Combine(Folder, Line.Groups[3].Value), Line.Groups[2].Value,
                        long.Parse(Line.Groups[1].Value), Line.Groups[4].Success ? long.Parse(Line.Groups[4].Value) : 0);
                }
            }

            if (info.Extents.Count == 0) {
                throw new InvalidDataException(fileName + " is not a VMDK file");
            }
        }

        // Opens an extent of 'sectors' sectors (0: the sparse file's capacity)
        private static void AddExtent(DiskInfo info, String fileName, String type, long sectors, long offset) {
            Extent Extent = new Extent { Sectors = sectors, Offset = offset };
            info.Extents.Add(Extent);
            if (type == "SPARSE") {
                // Read the header: capacity, grain size, grain table entries, grain directory
                byte[] Header = new byte[64];
                Extent.File = File.OpenRead(fileName);
                Extent.File.ReadAtLeast(Header, 64, false);
                if (Encoding.ASCII.GetString(Header, 0, 4) != "KDMV") {
                    throw new InvalidDataException(fileName + " is not a sparse extent");
                }
                if (sectors == 0) {
                    Extent.Sectors = (long)BitConverter.ToUInt64(Header, 12);
                }
                Extent.GrainSize = (long)BitConverter.ToUInt64(Header, 20);
                Extent.TableEntries = BitConverter.ToUInt32(Header, 44);
                Extent.GrainDirectory = (long)BitConverter.ToUInt64(Header, 56);
            } else if (type == "FLAT" || type == "VMFS") {
                Extent.File = File.OpenRead(fileName);
            } else if (type != "ZERO") {
                throw new InvalidDataException("Unsupported extent type " + type);
            }
            info.Capacity += (uint)Extent.Sectors;
        }

        // Reads 'count' sectors from 'sector' onwards into 'data'
        public static void ReadVmdk(DiskInfo info, uint sector, uint count, byte[] data) {
            for (long Sector = sector, End = Sector + count; Sector < End; ) {
                // Find the extent holding the sector
                int Number = 0;
                long Local = Sector;
                while (Local >= info.Extents[Number].Sectors) {
                    Local -= info.Extents[Number++].Sectors;
                }
                Extent Extent = info.Extents[Number];

                // Read up to the end of the request, the extent or the grain; from no Position, zeros
                long Run = Math.Min(End - Sector, Extent.Sectors - Local), Position = -1;
                if (Extent.GrainSize > 0) {
                    long Grain = Local / Extent.GrainSize;
                    Run = Math.Min(Run, Extent.GrainSize - Local % Extent.GrainSize);
                    long Table = ReadEntry(Extent.File, Extent.GrainDirectory * 512 + Grain / Extent.TableEntries * 4);
                    long GrainSector = Table == 0 ? 0 : ReadEntry(Extent.File, Table * 512 + Grain % Extent.TableEntries * 4);
                    // Grain sector 0 is unallocated, 1 zeroed
                    if (GrainSector > 1) {
                        Position = GrainSector + Local % Extent.GrainSize;
                    }
                } else if (Extent.File != null) {
                    Position = Extent.Offset + Local;
                }

                int Index = (int)(Sector - sector) * 512, Length = (int)Run * 512;
                if (Position < 0) {
                    Array.Clear(data, Index, Length);
                } else {
                    Extent.File.Position = Position * 512;
                    Extent.File.ReadExactly(data, Index, Length);
                }
                Sector += Run;
            }
        }

        // Reads a grain directory or grain table entry
        private static long ReadEntry(FileStream file, long offset) {
            Span<byte> Entry = stackalloc byte[4];
            file.Position = offset;
            file.ReadExactly(Entry);
            return BitConverter.ToUInt32(Entry);
        }

        // Closes the disk's files
        public static void CloseVmdk(DiskInfo info) {
            foreach (Extent Extent in info.Extents) {
                Extent.File?.Dispose();
            }
        }
    }
}
