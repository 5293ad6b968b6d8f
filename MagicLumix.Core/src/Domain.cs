/*
 * Stores a licence key as a generic Windows credential, keeps boolean and string settings in
 * memory mirrored to a JSON file, and supplies an HTTP client plus a size-capped GET helper that
 * confine traffic to two HTTPS host names. LicenseVault calls advapi32 directly. Read returns null
 * when no credential exists or when not on Windows, while Save throws when not on Windows.
 * Preferences loads its file once in the constructor and rewrites the whole file on each Set, all
 * under one lock. Client pairs with TrustedUrl: its handler follows only redirects that pass the
 * check, and callers recheck the final address.
 */
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MagicLumix.Core;

public static class LicenseVault
{
    const string Target = "com.torbeto.MagicLumix.licence";
    /// <summary>
    /// Generic is the generic credential type, and LocalMachine is the persistence that keeps the
    /// credential across logon sessions on this computer. 1168 is the Win32 error code treated here
    /// as "no such credential".
    /// </summary>
    const uint Generic = 1, LocalMachine = 2, NotFound = 1168;

    /// <summary>
    /// The field order and Unicode marshalling mirror the Win32 CREDENTIALW layout, so reordering
    /// or retyping fields would break both PtrToStructure and CredWriteW.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct CREDENTIAL
    {
        public uint Flags;
        public uint Type;
        public string TargetName;
        public string Comment;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
        public uint CredentialBlobSize;
        public IntPtr CredentialBlob;
        public uint Persist;
        public uint AttributeCount;
        public IntPtr Attributes;
        public string TargetAlias;
        public string UserName;
    }

    [DllImport("advapi32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
    static extern bool CredReadW(string target, uint type, uint flags, out IntPtr credential);

    [DllImport("advapi32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
    static extern bool CredWriteW(ref CREDENTIAL credential, uint flags);

    [DllImport("advapi32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
    static extern bool CredDeleteW(string target, uint type, uint flags);

    [DllImport("advapi32.dll")]
    static extern void CredFree(IntPtr buffer);

    public static string Read()
    {
        if (!OperatingSystem.IsWindows()) return null;
        IntPtr handle;
        if (!CredReadW(Target, Generic, 0, out handle))
        {
            // Only a missing credential means "no licence". Any other failure throws, so callers
            // can tell an absent key from an unreadable store.
            if (Marshal.GetLastWin32Error() == NotFound) return null;
            throw new CameraError("Could not read the licence from Windows Credential Manager");
        }
        try
        {
            // The blob lives in the buffer that CredReadW allocated, so it is copied out before
            // CredFree in the finally block releases it. A zero-size blob yields an empty string.
            var meta = Marshal.PtrToStructure<CREDENTIAL>(handle);
            var bytes = new byte[meta.CredentialBlobSize];
            Marshal.Copy(meta.CredentialBlob, bytes, 0, bytes.Length);
            return Encoding.UTF8.GetString(bytes);
        }
        finally { CredFree(handle); }
    }

    public static void Save(string key)
    {
        if (!OperatingSystem.IsWindows())
            throw new CameraError("Could not save the licence in Windows Credential Manager");
        var bytes = Encoding.UTF8.GetBytes(key);
        // The unmanaged copy only has to outlive the CredWriteW call, so it is freed in finally
        // whether the write succeeds or throws.
        var blob = Marshal.AllocHGlobal(bytes.Length);
        try
        {
            Marshal.Copy(bytes, 0, blob, bytes.Length);
            // Writing again with the same target and type replaces the key already stored.
            var credential = new CREDENTIAL
            {
                Type = Generic, TargetName = Target,
                CredentialBlobSize = (uint)bytes.Length, CredentialBlob = blob,
                Persist = LocalMachine, UserName = "customer-key",
            };
            if (!CredWriteW(ref credential, 0))
                throw new CameraError("Could not save the licence in Windows Credential Manager");
        }
        finally { Marshal.FreeHGlobal(blob); }
    }

    public static void Remove()
    {
        if (!OperatingSystem.IsWindows()) return;
        // Deleting when nothing is stored is not an error, so Remove can be called repeatedly.
        if (!CredDeleteW(Target, Generic, 0) && Marshal.GetLastWin32Error() != NotFound)
            throw new CameraError("Could not remove the licence from Windows Credential Manager");
    }
}

public sealed class Preferences
{
    /// <summary>
    /// Shared instance backed by settings.json under the data root. The parameterless constructor
    /// instead gives an in-memory instance that never writes, because path stays null.
    /// </summary>
    public static Preferences Standard { get; } =
        new(Path.Combine(CardPreparation.DataRoot, "settings.json"));

    readonly string path;
    readonly Dictionary<string, JsonElement> values = new();
    readonly object gate = new();

    public Preferences() { }

    /// <summary>
    /// A missing, unreadable or malformed file is swallowed and leaves the instance empty but still
    /// bound to path. The next Set then writes a file containing only the in-memory values.
    /// </summary>
    public Preferences(string path)
    {
        this.path = path;
        try
        {
            if (!File.Exists(path)) return;
            var stored = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(
                File.ReadAllBytes(path));
            if (stored != null) foreach (var pair in stored) values[pair.Key] = pair.Value;
        }
        catch { }
    }

    public bool Bool(string key)
    {
        // Absent keys, and any stored value other than JSON true, read as false; this includes the
        // string "true".
        lock (gate) return values.TryGetValue(key, out var value) &&
            value.ValueKind == JsonValueKind.True;
    }

    public string String(string key)
    {
        lock (gate)
            return values.TryGetValue(key, out var value) && value.ValueKind == JsonValueKind.String
                ? value.GetString() : null;
    }

    public void Set(string key, bool value) =>
        Store(key, JsonSerializer.SerializeToElement(value));

    public void Set(string key, string value) =>
        Store(key, JsonSerializer.SerializeToElement(value));

    void Store(string key, JsonElement value)
    {
        // The lock covers both the dictionary update and the file write, so Set calls on this
        // instance cannot interleave their writes.
        lock (gate)
        {
            values[key] = value;
            if (path == null) return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // The target is replaced only after the complete file has been written beside it.
                // Any I/O failure is ignored, and the new value then lives only in memory.
                var temporary = path + ".tmp";
                File.WriteAllBytes(temporary, JsonSerializer.SerializeToUtf8Bytes(
                    values, new JsonSerializerOptions { WriteIndented = true }));
                File.Move(temporary, path, overwrite: true);
            }
            catch { }
        }
    }
}

internal static class TORBETO
{
    /// <summary>
    /// The URL must use https, have one of two exact host names (compared case-insensitively),
    /// carry no user info and use port 443. A null URL, http, any other subdomain or an explicit
    /// port such as 8443 all fail.
    /// </summary>
    public static bool TrustedUrl(Uri url) =>
        url != null && url.Scheme == "https" &&
        url.Host.ToLowerInvariant() is "torbeto.example" or "www.torbeto.example" &&
        string.IsNullOrEmpty(url.UserInfo) && url.Port == 443;

    public static HttpClient Client(TimeSpan timeout) =>
        new HttpClient(new RedirectHandler()) { Timeout = timeout };

    /// <summary>
    /// The whole body is buffered before the limit is checked, and a non-OK status is returned
    /// rather than thrown. The address returned is the URI of the last request after the handler's
    /// redirects, which callers pass to TrustedUrl.
    /// </summary>
    public static async Task<(HttpStatusCode Status, Uri Address, byte[] Bytes)> Get(
        HttpClient client, Uri url, int limit)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };
        using var response = await client.SendAsync(request).ConfigureAwait(false);
        var bytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
        if (bytes.Length > limit) throw new CameraError("Response is too large");
        return (response.StatusCode, response.RequestMessage?.RequestUri, bytes);
    }

    // Redirects are followed only while every hop stays on the trusted site.
    sealed class RedirectHandler : DelegatingHandler
    {
        public RedirectHandler() : base(new HttpClientHandler
        { AllowAutoRedirect = false, UseCookies = false }) { }

        protected override async Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request, CancellationToken cancel)
        {
            // Each hop sends a fresh GET without the original headers, and a relative Location is
            // resolved against the current request URI. The loop returns the redirect response
            // itself when Location is missing, when five hops have already been followed, or when
            // the target is off the allowed hosts, so callers see a 3xx status rather than an
            // exception.
            for (var hops = 0; ; hops++)
            {
                var response = await base.SendAsync(request, cancel).ConfigureAwait(false);
                int status = (int)response.StatusCode;
                bool redirect = status is 301 or 302 or 303 or 307 or 308;
                var location = response.Headers.Location;
                if (!redirect || location == null || hops >= 5) return response;
                var destination = location.IsAbsoluteUri ? location : new Uri(request.RequestUri, location);
                if (!TORBETO.TrustedUrl(destination)) return response;
                response.Dispose();
                request = new HttpRequestMessage(HttpMethod.Get, destination);
            }
        }
    }
}
