/*
 * Managed layouts for window composition interop. WindowCompositionAttributeData pairs an
 * attribute id with a pointer to its payload and that payload's size, such as an AccentPolicy for
 * WCA_ACCENT_POLICY.
 */
using System.Runtime.InteropServices;

namespace VelraVia.Native
{
    [StructLayout(LayoutKind.Sequential)]
    internal struct AccentPolicy
    {
        public AccentState AccentState;
        public int AccentFlags;
        public int GradientColor;
        public int AnimationId;
    }

    internal enum AccentState : int
    {
        ACCENT_DISABLED = 0,
        ACCENT_ENABLE_GRADIENT = 1,
        ACCENT_ENABLE_TRANSPARENTGRADIENT = 2,
        ACCENT_ENABLE_BLURBEHIND = 3,
        ACCENT_INVALID_STATE = 4,
    }

    internal enum WindowCompositionAttribute : int
    {
        WCA_ACCENT_POLICY = 19,
    }

    /// <summary>
    /// C# structs default to sequential layout, so field order here matches declaration order.
    /// </summary>
    internal struct WindowCompositionAttributeData
    {
        public WindowCompositionAttribute Attribute;
        public System.IntPtr Data;
        public int SizeOfData;
    }
}
