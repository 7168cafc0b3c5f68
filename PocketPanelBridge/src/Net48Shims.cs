/*
 * .NET Framework 4.8 lacks a few APIs that the program calls and Polyfill does not add:
 * Application.SetHighDpiMode with HighDpiMode, double.IsFinite, Array.Clear(array) and the range
 * helper behind array[..^1]. Compiled for net48 only.
 */

// Global namespace: ApplicationConfiguration has none.
internal enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }

internal static class Net48Shims
{
    extension(Application)
    {
        /// <summary>4.8 takes its DPI mode from the app's manifest or config only, so this changes nothing.</summary>
        public static bool SetHighDpiMode(HighDpiMode mode) => false;
    }

    extension(double)
    {
        public static bool IsFinite(double d) => !double.IsNaN(d) && !double.IsInfinity(d);
    }

    extension(Array)
    {
        public static void Clear(Array array) => Array.Clear(array, 0, array.Length);
    }
}

namespace System.Runtime.CompilerServices
{
    internal static class RuntimeHelpers
    {
        public static T[] GetSubArray<T>(T[] array, Range range)
        {
            var (offset, length) = range.GetOffsetAndLength(array.Length);
            var result = new T[length];
            Array.Copy(array, offset, result, 0, length);
            return result;
        }
    }
}
