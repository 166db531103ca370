using System.Runtime.InteropServices;

namespace eDeklaracjeLibrary
{
    /// <summary>
    /// The COM source interface named by [ComSourceInterfaces] on eDeklaracje_Class. The class
    /// raises no events, so it declares none.
    /// </summary>
    [Guid("5E3A7C1B-9D2F-4B8E-A6C4-1F0D8E2B7A93")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface eDeklaracje_Events
    {
    }
}
