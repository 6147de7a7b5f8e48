/*
 * Exposes WebApi.IsSmbWebApiUsed as a Visibility and as a bool for UI bindings, reading the flag
 * on every get.
 */
using System.Windows;
using DorlaTor.Core.WebApiInterface;
using System.Runtime.CompilerServices;

namespace WebApiBindings
{
    public static class SmbWebApiVisibility
    {
        public static Visibility Visibility
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                if (!WebApi.IsSmbWebApiUsed)
                {
                    // Collapsed rather than Hidden is returned, so the hidden element takes no
                    // layout space.
                    return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }
        }

        public static bool IsEnabled
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return WebApi.IsSmbWebApiUsed;
            }
        }
    }
}
