/*
 * Loads uapki.dll from a chosen directory, binds four of its exports and opens one native session
 * that takes JSON requests and returns JSON responses. Each request is sent as zero-terminated
 * UTF-8 bytes. The returned native string is copied into a JsonObject and then released through
 * the library's own free function. A missing or nonzero errorCode becomes a UapkiException, while
 * load and binding failures become UapkiUnavailableException. Request buffers are wiped after
 * every call, and Dispose frees the session before unloading the library.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Brilelor.Windows.Infrastructure;

public sealed class UapkiNativeSession : IDisposable
{
    /// <summary>
    /// Owns the library handle; _session stays valid until Dispose releases it through this same
    /// API.
    /// </summary>
    private readonly NativeApi _api;
    private readonly IntPtr _session;
    private bool _disposed;

    public UapkiNativeSession(string? libraryDirectory = null)
    {
        // A null or whitespace directory falls back to the application base directory; a relative
        // one is resolved against the current directory.
        var directory = string.IsNullOrWhiteSpace(libraryDirectory)
            ? AppContext.BaseDirectory
            : Path.GetFullPath(libraryDirectory);

        var path = Path.Combine(directory, "uapki.dll");
        IntPtr library;
        try
        {
            // A false return covers a file that cannot be loaded; the catch below maps the load
            // exceptions that escape TryLoad.
            if (!NativeLibrary.TryLoad(path, out library))
            {
                throw new UapkiUnavailableException($"UAPKI native library was not found: {path}");
            }
        }
        catch (Exception exception) when (exception is DllNotFoundException or BadImageFormatException)
        {
            throw new UapkiUnavailableException("UAPKI native library or one of its dependencies is missing or incompatible.");
        }

        // The library handle must be freed on every failure here. The UapkiUnavailableException
        // from a zero session does not match the first filter, so it reaches the bare catch, which
        // frees the handle and rethrows it unchanged.
        try
        {
            _api = new NativeApi(library);
            _session = _api.CreateSession();
            if (_session == IntPtr.Zero)
            {
                throw new UapkiUnavailableException("UAPKI could not create a native session.");
            }
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
        {
            NativeLibrary.Free(library);
            throw new UapkiUnavailableException("UAPKI native dependencies are missing or incompatible.");
        }
        catch
        {
            NativeLibrary.Free(library);
            throw;
        }
    }

    public JsonObject Process(JsonObject request)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // The method name is used only in error messages; a request without one is reported as
        // "?".
        var method = request["method"]?.GetValue<string>() ?? "?";
        return Process(Encoding.UTF8.GetBytes(request.ToJsonString()), method);
    }

    /// <summary>
    /// The request is written straight into a MemoryStream rather than built as a JsonObject, so
    /// the serialized password and base64 container end up in buffers that can be zeroed
    /// afterwards.
    /// </summary>
    public JsonObject OpenKeyContainerMemory(ReadOnlySpan<byte> container, string password)
    {
        using var stream = new MemoryStream();
        using var writer = new Utf8JsonWriter(stream);
        writer.WriteStartObject();
        writer.WriteString("method", "OPEN");
        writer.WritePropertyName("parameters");
        writer.WriteStartObject();
        writer.WriteString("provider", "PKCS12");
        writer.WriteString("storage", "file://memory");
        writer.WriteString("mode", "RO");
        writer.WriteString("password", password);
        writer.WritePropertyName("openParams");
        writer.WriteStartObject();
        writer.WriteBase64String("bytes", container);
        writer.WriteEndObject();
        writer.WriteEndObject();
        writer.WriteEndObject();
        writer.Flush();
        var requestBytes = stream.ToArray();
        try
        {
            return Process(requestBytes, "OPEN");
        }
        finally
        {
            // GetBuffer exposes the stream's own array, and only its written length is wiped. The
            // ToArray copy is wiped inside Process.
            CryptographicOperations.ZeroMemory(stream.GetBuffer().AsSpan(0, (int)stream.Length));
        }
    }

    private JsonObject Process(byte[] requestBytes, string method)
    {
        // The native call expects a terminating zero, so a 10-byte request becomes an 11-byte
        // buffer whose last byte is 0.
        var zeroTerminated = GC.AllocateUninitializedArray<byte>(requestBytes.Length + 1);
        requestBytes.CopyTo(zeroTerminated, 0);
        zeroTerminated[^1] = 0;
        var started = System.Diagnostics.Stopwatch.GetTimestamp();
        try
        {
            // No shared memory is passed; the request travels only in the byte array.
            var response = _api.Process(_session, IntPtr.Zero, zeroTerminated);
            if (response == IntPtr.Zero)
            {
                throw new UapkiException($"UAPKI {method} returned an empty response.") { Method = method };
            }
            try
            {
                var json = Marshal.PtrToStringUTF8(response);
                // A response that parses to anything other than a JSON object, such as an array,
                // is rejected here.
                var result = JsonNode.Parse(json ?? string.Empty) as JsonObject ??
                             throw new UapkiException($"UAPKI {method} returned an invalid response.") { Method = method };
                // A missing errorCode is treated as -1, so it counts as a failure instead of a
                // success.
                var code = result["errorCode"]?.GetValue<int>() ?? -1;
                if (code != 0)
                {
                    var name = result["error"] is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;
                    var elapsed = (long)System.Diagnostics.Stopwatch.GetElapsedTime(started).TotalMilliseconds;
                    // For example, code 18 with error "X" after 250 ms gives "UAPKI INIT failed
                    // with error code 18 (0x12 X) after 250 ms."
                    throw new UapkiException($"UAPKI {method} failed with error code {code} (0x{code:X}{(name is null ? "" : " " + name)}) after {elapsed} ms.", code)
                    {
                        Method = method,
                        ErrorName = name,
                        ElapsedMs = elapsed
                    };
                }
                return result;
            }
            finally
            {
                // This runs after the string has been copied into managed memory and also when the
                // error path throws, so the native response is released exactly once.
                _api.FreeJson(response);
            }
        }
        finally
        {
            // The caller's array is wiped as well, so requestBytes cannot be reused after this
            // call.
            CryptographicOperations.ZeroMemory(requestBytes);
            CryptographicOperations.ZeroMemory(zeroTerminated);
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        // The session is freed before the library is unloaded because the free function lives
        // inside that library.
        _api.FreeSession(_session);
        _api.Dispose();
        _disposed = true;
    }

    /// <summary>
    /// Resolves each export once into a cdecl delegate and owns the library handle that Dispose
    /// releases.
    /// </summary>
    private sealed class NativeApi : IDisposable
    {
        private readonly IntPtr _library;
        private readonly CreateSessionDelegate _createSession;
        private readonly FreeSessionDelegate _freeSession;
        private readonly ProcessDelegate _process;
        private readonly FreeJsonDelegate _freeJson;

        public NativeApi(IntPtr library)
        {
            _library = library;
            _createSession = Load<CreateSessionDelegate>("uapki_session_create");
            _freeSession = Load<FreeSessionDelegate>("uapki_session_free");
            _process = Load<ProcessDelegate>("uapki_session_process");
            _freeJson = Load<FreeJsonDelegate>("json_free");
        }

        public IntPtr CreateSession() => _createSession();
        public void FreeSession(IntPtr session) => _freeSession(session);
        public IntPtr Process(IntPtr session, IntPtr sharedMemory, byte[] request)
            => _process(session, sharedMemory, request);
        public void FreeJson(IntPtr response) => _freeJson(response);
        public void Dispose() => NativeLibrary.Free(_library);

        /// <summary>
        /// A missing export makes GetExport throw EntryPointNotFoundException, which the session
        /// constructor maps to UapkiUnavailableException.
        /// </summary>
        private T Load<T>(string name) where T : Delegate
            => Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(_library, name));

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate IntPtr CreateSessionDelegate();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void FreeSessionDelegate(IntPtr session);
        /// <summary>
        /// The byte array is marshaled as a pointer to its elements, so the caller must supply the
        /// terminating zero itself.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate IntPtr ProcessDelegate(IntPtr session, IntPtr sharedMemory, [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.I1)] byte[] requestUtf8Z);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void FreeJsonDelegate(IntPtr response);
    }
}

public sealed class UapkiUnavailableException : Exception
{
    public UapkiUnavailableException(string message, Exception? innerException = null) : base(message, innerException) { }
}

public sealed class UapkiException : Exception
{
    public const int ConnectionError = 0x1002;
    public const int HttpStatusNotOk = 0x1025;
    public const int CrlNotDownloaded = 0x1052;
    public const int OcspNotResponding = 0x1061;
    public const int TspNotResponding = 0x1071;

    public UapkiException(string message, int? errorCode = null) : base(message)
    {
        ErrorCode = errorCode;
    }

    /// <summary>
    /// Null for failures that carry no native code, such as an empty or non-object response.
    /// </summary>
    public int? ErrorCode { get; }
    public string? Method { get; init; }
    public string? ErrorName { get; init; }
    public long? ElapsedMs { get; init; }
    /// <summary>
    /// True only for the five codes listed above.
    /// </summary>
    public bool IsNetworkError => ErrorCode is ConnectionError or HttpStatusNotOk or CrlNotDownloaded or OcspNotResponding or TspNotResponding;
}
