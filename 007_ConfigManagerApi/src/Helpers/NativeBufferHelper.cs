using System.Runtime.InteropServices;
using ConfigManagerApi.Internal.Constants;
using NLog;

namespace ConfigManagerApi.Helpers;

/// <summary>
/// Two-call pattern: the first call passes a null buffer to get the length, and the second call
/// fills a buffer of that size.
/// </summary>
public static class NativeBufferHelper
{
    public delegate void GetBufferValue(IntPtr buffer, ref ulong bufferSize);

    /// <summary>
    /// Gets a string value by invoking the given native COM/DLL method using the standard HGlobal buffer allocation pattern.
    /// </summary>
    /// <param name="logger">Optional logger.</param>
    /// <param name="operation">Operation name for logging.</param>
    /// <param name="getValue">Method that populates the native buffer.</param>
    /// <returns>The retrieved string, an empty string if the result is empty, or null when no data is available.</returns>
    public static string? getStringValue(ILogger? logger, string operation, GetBufferValue getValue)
    {
        // Size is counted in UTF-16 characters, not bytes, as the allocation below shows.
        ulong bufferSize = 0;

        try
        {
            // The size query is expected to throw CM_E_BUFFER_TOO_SMALL for a value that is not
            // empty; that code alone falls through with bufferSize set.
            getValue(IntPtr.Zero, ref bufferSize);
        }
        catch (COMException ex)
        {
            if (ex.HResult == CMResults.CM_E_NO_DATA)
            {
                logger?.Info($"{operation}: no data available");
                return null;
            }

            // Any other failure code is logged and returns null, the same result as no data.
            if (ex.HResult != CMResults.CM_E_BUFFER_TOO_SMALL)
            {
                logger?.Error(ex, $"{operation}: unexpected result when querying buffer size. Status: {CMResults.ToString(ex.HResult)}");
                return null;
            }
        }
        catch (Exception ex)
        {
            logger?.Error(ex, $"{operation}: failed to query buffer size, exception: {ex.Message}");
            return null;
        }

        // If the first call returns normally with size 0, the value is empty and no buffer is
        // allocated.
        if (bufferSize == 0)
        {
            logger?.Info($"{operation}: retrieved successfully - value is empty.");
            return string.Empty;
        }

        // One extra character for the terminator, times 2 bytes per char: a size of 10 allocates
        // 22 bytes. A size above int range overflows the cast.
        IntPtr buffer = Marshal.AllocHGlobal((int)(bufferSize + 1) * 2);
        try
        {
            getValue(buffer, ref bufferSize);

            // Reads exactly bufferSize characters as updated by the second call, so the result
            // does not depend on a terminator.
            string result = Marshal.PtrToStringUni(buffer, (int)bufferSize) ?? string.Empty;
            logger?.Info($"{operation}: retrieved successfully.");
            return result;
        }
        catch (COMException ex)
        {
            logger?.Error(ex, $"{operation}: failed to retrieve data. Status: {CMResults.ToString(ex.HResult)}");
            return null;
        }
        catch (Exception ex)
        {
            logger?.Error(ex, $"{operation}: failed to retrieve data, exception: {ex.Message}");
            return null;
        }
        finally
        {
            // The buffer is freed on every path, including after the string has been copied out.
            Marshal.FreeHGlobal(buffer);
        }
    }
}
