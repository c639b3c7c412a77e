using System.Management;

namespace PrintService
{
    internal static class PrintQueueCleaner
    {
        /// <summary>
        /// Deletes every job in every local print queue through WMI and returns how many jobs were
        /// deleted. A job that cannot be deleted is skipped.
        /// </summary>
        public static int ClearAllLocalPrintJobs()
        {
            int count = 0;
            using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PrintJob"))
            using (ManagementObjectCollection jobs = searcher.Get())
            {
                foreach (ManagementObject job in jobs)
                {
                    try
                    {
                        job.Delete();
                        count++;
                    }
                    catch
                    {
                    }
                    finally
                    {
                        job.Dispose();
                    }
                }
            }
            return count;
        }
    }
}
