// Stand-in for the UAPKI library: the four C exports that UapkiNativeSession binds.
// Requests and responses are NUL-terminated UTF-8 JSON; responses are freed with json_free.
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

namespace Brilelor.Stubs.Uapki;

public static unsafe class Exports
{
    [UnmanagedCallersOnly(EntryPoint = "uapki_session_create", CallConvs = [typeof(CallConvCdecl)])]
    public static IntPtr SessionCreate()
    {
        try
        {
            return GCHandle.ToIntPtr(GCHandle.Alloc(new StubSession()));
        }
        catch
        {
            return IntPtr.Zero;
        }
    }

    [UnmanagedCallersOnly(EntryPoint = "uapki_session_free", CallConvs = [typeof(CallConvCdecl)])]
    public static void SessionFree(IntPtr session)
    {
        if (session == IntPtr.Zero)
            return;
        var handle = GCHandle.FromIntPtr(session);
        (handle.Target as StubSession)?.Dispose();
        handle.Free();
    }

    [UnmanagedCallersOnly(EntryPoint = "uapki_session_process", CallConvs = [typeof(CallConvCdecl)])]
    public static IntPtr SessionProcess(IntPtr session, IntPtr sharedMemory, byte* request)
    {
        string response;
        try
        {
            var target = session == IntPtr.Zero ? null : GCHandle.FromIntPtr(session).Target as StubSession;
            response = target is null
                ? StubSession.Error(StubSession.InvalidParameter, "INVALID_SESSION")
                : target.Process(Marshal.PtrToStringUTF8((IntPtr)request) ?? string.Empty);
        }
        catch (Exception exception)
        {
            response = StubSession.Error(StubSession.GeneralError, "GENERAL_ERROR", exception.Message);
        }

        var bytes = Encoding.UTF8.GetBytes(response);
        var memory = (byte*)NativeMemory.Alloc((nuint)bytes.Length + 1);
        bytes.CopyTo(new Span<byte>(memory, bytes.Length));
        memory[bytes.Length] = 0;
        return (IntPtr)memory;
    }

    [UnmanagedCallersOnly(EntryPoint = "json_free", CallConvs = [typeof(CallConvCdecl)])]
    public static void JsonFree(IntPtr response)
    {
        if (response != IntPtr.Zero)
            NativeMemory.Free((void*)response);
    }
}
