/*
 * Reports the space used on the drive that holds the system directory, in whole megabytes, for the
 * agent's statistics packet. A missing match or any exception gives 0.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Galrivia.GalriviaVps.GuestAgent
{
    public static class DiskSpaceCollector
    {
        public static int GetUsedDiskSpaceOnWindowsDriveInMegaBytes()
        {
            try
            {
                List<DriveInfo> readyDrives = DriveInfo.GetDrives().Where(d => d.IsReady).ToList();
                var windowsDriveRoot = Path.GetPathRoot(Environment.SystemDirectory);
                // The match is on the root name, such as C:\. If more than one drive matches,
                // SingleOrDefault throws and the catch returns 0.
                DriveInfo windowsDrive = readyDrives.SingleOrDefault(d => d.RootDirectory.Name == windowsDriveRoot);

                if (windowsDrive == null)
                {
                    return 0;
                }
                return ConvertBytesToMegaBytes(windowsDrive.TotalSize - windowsDrive.TotalFreeSpace);
            }
            catch
            {
                return 0;
            }
        }

        private static int ConvertBytesToMegaBytes(long bytes)
        {
            // The fraction is truncated. For example, 1,572,864 bytes is 1.5 MB and becomes 1.
            return (int) (bytes/1024d/1024d);
        }
    }
}
