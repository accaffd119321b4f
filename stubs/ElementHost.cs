// Stand-in for WindowsFormsIntegration's ElementHost, which Mono does not have. With the WPF
// stand-in there is no keyboard to route, so the interop call does nothing.
namespace System.Windows.Forms.Integration
{
    public static class ElementHost
    {
        public static void EnableModelessKeyboardInterop(System.Windows.Window window)
        {
        }
    }
}
