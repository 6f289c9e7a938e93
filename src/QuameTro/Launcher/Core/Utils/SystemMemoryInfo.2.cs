using System;
using System.Reflection;

namespace QuameTro.Launcher.Core.Utils
{
    /// <summary>
    /// Queries total physical RAM for RAM slider limits (managed heap ceiling on a host process).
    /// </summary>
    public static class SystemMemoryInfo
    {
        /// <summary>
        /// Approximates installed system RAM in whole GB (rounded down).
        /// </summary>
        public static int GetInstalledRamGb()
        {
            try
            {
                // TotalAvailableMemoryBytes can reflect a container or job memory limit, not only
                // installed RAM.
                var totalBytes = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
                if (totalBytes <= 0)
                    return 8;

                // Divides by 1024³; 16,000,000,000 bytes gives 14, not 16.
                var gb = (int)Math.Floor(totalBytes / 1024.0 / 1024.0 / 1024.0);
                // Returns at least 1 so callers never see zero.
                return Math.Max(1, gb);
            }
            catch
            {
                return 8;
            }
        }

        /// <summary>
        /// Upper allocatable limit for the game: installed memory minus a reserve for OS/other processes.
        /// </summary>
        public static int GetMaxAllocatableRamGb(int reserveGb = 4)
        {
            var installed = GetInstalledRamGb();
            // Never below 2, even when installed minus reserve is smaller; with 4 GB installed and
            // the default reserve, the result is 2.
            return Math.Max(2, installed - reserveGb);
        }

        /// <summary>
        /// Hardware-aware recommended RAM allocation in GB.
        /// Uses installed RAM as a baseline and applies a light speed modifier when available (Windows).
        /// </summary>
        public static int GetRecommendedRamGb(int reserveGb = 4)
        {
            var maxAllocatable = GetMaxAllocatableRamGb(reserveGb);
            var installed = GetInstalledRamGb();

            // Always leave headroom for OS/background tasks.
            // Keep a sane floor and never exceed allocatable limit.
            var baseline = Math.Clamp(installed / 2, 4, maxAllocatable);

            var memorySpeedMhz = TryGetMemorySpeedMhz();
            if (!memorySpeedMhz.HasValue)
                return baseline;

            // Light heuristic modifier:
            // - slower memory => slightly conservative allocation
            // - faster memory => slight opportunity to use a bit more headroom
            // This is intentionally conservative and stays within min/max bounds.
            var modifier = memorySpeedMhz.Value <= 2400 ? 0.50
                : memorySpeedMhz.Value <= 3000 ? 0.60
                : 0.70;

            var adjusted = (int)Math.Round(installed * modifier);
            return Math.Clamp(adjusted, 4, maxAllocatable);
        }

        private static int? TryGetMemorySpeedMhz()
        {
            // Keep this lightweight and dependency-free:
            // this is an optional signal and should never break startup if unavailable.
            if (!OperatingSystem.IsWindows())
                return null;

            try
            {
                // Reflection-based access avoids a hard dependency on System.Management.
                // If System.Management is unavailable, this will gracefully return null.
                var wmiAssembly = Array.Find(AppDomain.CurrentDomain.GetAssemblies(), a =>
                    a.GetName().Name == "System.Management");
                // Only already-loaded assemblies are searched; System.Management is never loaded
                // from here, so an unloaded assembly gives null.
                if (wmiAssembly == null)
                    return null;

                var searcherType = wmiAssembly.GetType("System.Management.ManagementObjectSearcher");
                if (searcherType == null)
                    return null;

                var ctor = searcherType.GetConstructor(new[] { typeof(string) });
                if (ctor == null)
                    return null;

                var query = "SELECT Speed FROM Win32_PhysicalMemory";
                var searcher = ctor.Invoke(new object[] { query });

                var getMethod = searcherType.GetMethod("Get");
                if (getMethod == null)
                    return null;

                var collection = getMethod.Invoke(searcher, Array.Empty<object>());
                if (collection == null)
                    return null;

                var enumerable = collection as System.Collections.IEnumerable;
                if (enumerable == null)
                    return null;
                // Several modules can report different speeds; the highest one is used.
                var best = 0;
                foreach (var item in enumerable)
                {
                    if (item == null)
                        continue;

                    var itemType = item.GetType();
                    var indexer = itemType.GetProperty("Item");
                    if (indexer == null)
                        continue;

                    var speedObj = indexer.GetValue(item, new object[] { "Speed" });
                    if (speedObj == null)
                        continue;

                    // Parsing goes through ToString, so a numeric value of any type is accepted.
                    if (int.TryParse(speedObj.ToString(), out var speed))
                        best = Math.Max(best, speed);
                }

                // Zero or missing speeds are treated as unknown rather than as slow memory.
                return best <= 0 ? null : best;
            }
            catch
            {
                return null;
            }
        }
    }
}
