/*
 * Holds a window handle together with the OldParentHandle and OldStyle values recorded for it.
 */
namespace LanviTec.App.Services
{
    public class EmbeddedWindowInfo
    {
        public nint WindowHandle { get; set; }
        public nint OldParentHandle { get; set; }
        public long OldStyle { get; set; }
    }
}
