/*
 * Sizes a JVM allocation in whole GB from the machine's memory. Total memory comes from the GC's
 * view, and a reserve is subtracted to get the ceiling. The recommendation scales installed memory
 * by a ratio chosen from the fastest module's clock when Windows can report it. Each step falls
 * back instead of throwing: 8 GB when memory is unknown, and half of memory when speed is unknown.
 */
using System;
using System.Collections;

namespace QuameTro.Launcher.Core.Utils;

/// <summary>
/// Detect installed physical RAM and recommend a sensible JVM allocation (GB).
/// </summary>
public static class SystemMemoryInfo
{
    /// <summary>Total installed physical RAM, floored to whole GB (min 1).</summary>
    public static int GetInstalledRamGb()
    {
        try
        {
            // TotalAvailableMemoryBytes is the memory the GC sees as available, which can be lower
            // than installed RAM when the process runs under a memory limit.
            var memoryInfo = GC.GetGCMemoryInfo();
            var totalBytes = memoryInfo.TotalAvailableMemoryBytes;

            if (totalBytes <= 0)
            {
                return 8;
            }

            var totalGb = (int)Math.Floor(totalBytes / (1024.0 * 1024.0 * 1024.0));
            return Math.Max(1, totalGb);
        }
        catch
        {
            return 8;
        }
    }

    /// <summary>
    /// Largest allocation we should ever expose in the UI, leaving headroom
    /// for the OS. <paramref name="reserveGb"/> defaults to 4 GB.
    /// </summary>
    public static int GetMaxAllocatableRamGb(int reserveGb = 4)
    {
        var totalGb = GetInstalledRamGb();
        // Never below 2, even when memory is at or under the reserve; for example, 4 GB installed
        // still offers 2.
        return Math.Max(2, totalGb - reserveGb);
    }

    /// <summary>
    /// Recommended RAM allocation (GB), using the memory-speed ratio: faster
    /// memory is used at a higher ratio.
    /// </summary>
    public static int GetRecommendedRamGb(int reserveGb = 4)
    {
        var maxAllocatable = GetMaxAllocatableRamGb(reserveGb);
        var installedGb = GetInstalledRamGb();
        // Capping the floor at the ceiling keeps Clamp's minimum no larger than its maximum, which
        // Clamp requires.
        var minimum = Math.Min(4, maxAllocatable);
        var fallback = Math.Clamp(installedGb / 2, minimum, maxAllocatable);

        var speedMhz = TryGetMemorySpeedMhz();
        if (!speedMhz.HasValue)
        {
            return fallback;
        }

        var ratio = speedMhz.Value switch
        {
            <= 2400 => 0.5,
            <= 3000 => 0.6,
            _ => 0.7,
        };

        // Example: 16 GB at 3200 MHz gives round(11.2) = 11, within 4..12; without a speed the
        // result would be 16 / 2 = 8.
        var recommended = (int)Math.Round(installedGb * ratio);
        return Math.Clamp(recommended, minimum, maxAllocatable);
    }

    /// <summary>Highest memory clock speed (MHz) across installed DIMMs, or null.</summary>
    private static int? TryGetMemorySpeedMhz()
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        try
        {
            // Searches only assemblies already loaded, so this returns null unless other code has
            // loaded System.Management. Going through reflection needs no compile-time reference.
            var managementAssembly = Array.Find(
                AppDomain.CurrentDomain.GetAssemblies(),
                assembly => assembly.GetName().Name == "System.Management");
            if (managementAssembly == null)
            {
                return null;
            }

            var searcherType = managementAssembly.GetType("System.Management.ManagementObjectSearcher");
            if (searcherType == null)
            {
                return null;
            }

            var constructor = searcherType.GetConstructor(new[] { typeof(string) });
            if (constructor == null)
            {
                return null;
            }

            var query = "SELECT Speed FROM Win32_PhysicalMemory";
            using var searcher = (IDisposable)constructor.Invoke(new object[] { query });

            var getMethod = searcherType.GetMethod("Get");
            if (getMethod == null)
            {
                return null;
            }

            using var results = getMethod.Invoke(searcher, Array.Empty<object>()) as IDisposable;
            if (results == null)
            {
                return null;
            }

            if (results is not IEnumerable items)
            {
                return null;
            }

            var maxSpeed = 0;
            foreach (var item in items)
            {
                if (item == null)
                {
                    continue;
                }

                // Each row exposes its columns through an indexer, reached by reflection as the
                // "Item" property and called with the column name.
                var indexer = item.GetType().GetProperty("Item");
                if (indexer == null)
                {
                    continue;
                }

                var value = indexer.GetValue(item, new object[] { "Speed" });
                if (value != null && int.TryParse(value.ToString(), out var speed))
                {
                    maxSpeed = Math.Max(maxSpeed, speed);
                }
            }

            // Zero means no row gave a usable speed, which is reported as unknown.
            return maxSpeed > 0 ? maxSpeed : null;
        }
        catch
        {
            return null;
        }
    }
}
