using System.Runtime.InteropServices;

namespace VelraVia.SIP
{
    /// <summary>
    /// These types are distinct from the same-named ones in VelraVia.Native and cannot be passed in
    /// their place.
    /// </summary>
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

    internal struct WindowCompositionAttributeData
    {
        public WindowCompositionAttribute Attribute;
        public System.IntPtr Data;
        /// <summary>
        /// This must match the size of the struct that Data points to, e.g. 16 bytes for
        /// AccentPolicy.
        /// </summary>
        public int SizeOfData;
    }
}
