/*
 * Turns blur-behind on or off for a WPF window through user32's SetWindowCompositionAttribute.
 * SetIsEnabled defers to SourceInitialized while the window has no handle yet. Apply marshals an
 * AccentPolicy into unmanaged memory and passes its pointer in the call's data.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using VelraVia.Native;

namespace VelraVia
{
    /// <summary>
    /// Blur behind a window through SetWindowCompositionAttribute with an AccentPolicy. Applied
    /// once the window has a handle; where the API is absent nothing happens.
    /// </summary>
    public static class WindowBlur
    {
        [DllImport("user32.dll")]
        private static extern int SetWindowCompositionAttribute(IntPtr hwnd, ref WindowCompositionAttributeData data);

        public static void SetIsEnabled(Window window, bool value)
        {
            // Before SourceInitialized the handle is zero, so the setting is applied once the
            // handle exists.
            if (new WindowInteropHelper(window).Handle == IntPtr.Zero)
                window.SourceInitialized += (sender, e) => Apply(window, value);
            else
                Apply(window, value);
        }

        private static void Apply(Window window, bool enabled)
        {
            var accent = new AccentPolicy { AccentState = enabled ? AccentState.ACCENT_ENABLE_BLURBEHIND : AccentState.ACCENT_DISABLED };
            int size = Marshal.SizeOf(accent);
            // The call takes a pointer, so the policy is copied to unmanaged memory; finally frees
            // it even when the call throws.
            IntPtr accentPtr = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.StructureToPtr(accent, accentPtr, false);
                var data = new WindowCompositionAttributeData
                {
                    Attribute = WindowCompositionAttribute.WCA_ACCENT_POLICY,
                    Data = accentPtr,
                    SizeOfData = size
                };
                SetWindowCompositionAttribute(new WindowInteropHelper(window).Handle, ref data);
            }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }
            finally
            {
                Marshal.FreeHGlobal(accentPtr);
            }
        }
    }
}
