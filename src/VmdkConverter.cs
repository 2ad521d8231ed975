using System;
using System.IO;
using System.Runtime.InteropServices;
using Torrenix.Vmdk;
using Torrenix.Vhd;
using DiskInfo = Torrenix.Vmdk.DiskInfo;

namespace Torrenix.VmdkConvert {
    public sealed class VmdkConverter {
        // Allows us to call the QueryPerformanceCounter function (which provides more accurate timing information
        // than the standard Windows timer)
        [DllImport("Kernel32.dll")]
        private static extern bool QueryPerformanceCounter(out long lpPerformanceCount);

        // Allows us to call the QueryPerformanceFrequency function (which provides more accurate timing information
        // than the standard Windows timer)
        [DllImport("Kernel32.dll")]
        private static extern bool QueryPerformanceFrequency(out long lpFrequency);

        // Number of sectors in the source file/disk
        private uint _TotalSectors = 0;

        // Number of sectors converted so far (may not have been written)
        private uint _ConvertedSectors = 0;

        // Number of sectors to convert at a time
        private uint _BlockSize = 1024;

        // Indicates whether a conversion operation is running
        private bool _Running = false;

        // Indicates the speed, in seconds per sector, of the most recent read/write operation
        private double _SecondsPerSector = 0;

        // Indicates whether an ongoing conversion operation should be aborted
        private volatile bool _Abort = false;

        // Converts the VMDK file specified by 'sourceFile' to the VHD file specified by 'destinationFile'
        public void Convert(String sourceFile, String destinationFile) {
            // Create a structure containing (among other things) the number of 512-byte blocks 
            // in the source file (the bit that actually contains useful data - i.e., the virtual disk itself, 
            // not all its accoutrements)
            DiskInfo VmdkInfo = new DiskInfo();
            Torrenix.Vhd.DiskInfo VhdInfo = new Torrenix.Vhd.DiskInfo();
            try {
                // Record the fact that we are running
                _Running = true;

                // Turn off the abort flag
                _Abort = false;

                // Retrieve the frequency (necessary to calculate timing information)
                long Frequency;
                QueryPerformanceFrequency(out Frequency);

                long Start, Finish;

                // Try to open the VMDK file
                VmdkFile.OpenVmdk(sourceFile, VmdkInfo);

                // Create a new fixed VHD file into which to put the processed data
                // The fixed output has the same sector count as the source, so every source sector
                // has a matching place at the same index.
                VhdFile.CreateVhd(VhdType.Fixed, VmdkInfo.Capacity, destinationFile, null, VhdInfo);

                // Record the total number of sectors
                _TotalSectors = VmdkInfo.Capacity;

                // In a performance test, a 1024-block read/write cycle repeated 1000 times produced very similar results to a
                // 1-block read/write, which is much less efficient (around 40 seconds as opposed to 40 minutes!), so...
                byte[] Data = new byte[512 * _BlockSize];
                uint Sector;
                // Sector steps by whole blocks; with a capacity of 2500 the blocks start at 0,
                // 1024 and 2048.
                for (Sector = 0; Sector < VmdkInfo.Capacity; Sector += _BlockSize) {
                    // Check whether we should abort
                    if (_Abort) {
                        // Close the partially written output file and the open input file
                        VhdFile.CloseVhd(VhdInfo);
                        VmdkFile.CloseVmdk(VmdkInfo);

                        // Delete the output file (since it's incomplete)
                        if (File.Exists(destinationFile)) {
                            // Deletion comes after both files are closed so the output file is no
                            // longer held open.
                            File.Delete(destinationFile);
                        }

                        // Abandon the conversion operation
                        return;
                    }
                    
                    // Retrieve the current PC clock value
                    QueryPerformanceCounter(out Start);

                    // Read part of the source file and write it to the destination file
                    if (VmdkInfo.Capacity - Sector > _BlockSize) {
                        // Whenever more than a full block remains, exactly _BlockSize sectors are
                        // copied.
                        VmdkFile.ReadVmdk(VmdkInfo, Sector, _BlockSize, Data);
                        VhdFile.WriteVhd(VhdInfo, Sector, _BlockSize, Data);
                    } else {
                        // The remainder is copied here; for capacity 2500 the block at 2048 copies
                        // 452 sectors.
                        VmdkFile.ReadVmdk(VmdkInfo, Sector, VmdkInfo.Capacity - Sector, Data);
                        VhdFile.WriteVhd(VhdInfo, Sector, VmdkInfo.Capacity - Sector, Data);
                    }

                    // Retrieve the current PC clock value once again
                    QueryPerformanceCounter(out Finish);

                    // Convert the time difference between the two clock values to seconds and divide by the sectors copied to arrive
                    // at a sector-by-sector performance value.
                    _SecondsPerSector = (double)(Finish - Start) / Frequency / Math.Min(_BlockSize, VmdkInfo.Capacity - Sector);
                    // Record the number of sectors copied so far
                    _ConvertedSectors = Math.Min(Sector + _BlockSize, VmdkInfo.Capacity);
                }

                // Close both files
                VhdFile.CloseVhd(VhdInfo);
                VmdkFile.CloseVmdk(VmdkInfo);
            } catch {
                // Close whatever a failed step left open
                VhdFile.CloseVhd(VhdInfo);
                VmdkFile.CloseVmdk(VmdkInfo);
                throw;
            } finally {
                // Runs even when opening or creating a file throws, so IsRunning never stays true
                // after Convert returns.
                _Running = false;
            }
        }

        // Signals the conversion operation (which should be running in another thread) to stop
        public void CancelConvert() {
            // This only sets the flag; Convert, running on another thread, notices it before its
            // next block and then removes the output file.
            _Abort = true;
        }

        // Indicates whether the operation was aborted
        public bool Aborted {
            get {
                // Stays true after a cancel until the next Convert call clears it.
                return (_Abort);
            }
        }

        // Indicates whether a conversion is currently in progress
        public bool IsRunning {
            get {
                return (_Running);
            }
        }

        // The total number of sectors in the input file/disk
        public uint TotalSectors {
            get {
                return (_TotalSectors);
            }
        }

        // The number of sectors processed so far
        public uint ConvertedSectors {
            get {
                return (_ConvertedSectors);
            }
        }

        // The speed of the most recent read/write operation
        public double SecondsPerSector {
            get {
                return (_SecondsPerSector);
            }
        }
    }
}
