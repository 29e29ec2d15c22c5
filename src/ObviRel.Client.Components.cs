/*
 * Shared building blocks for a remote-help client: a flat message record and directory entry
 * exchanged with the peer, a window that caps how many screen frames are in flight until each is
 * acknowledged, a salted password check with throttling, and helpers for codes, file names,
 * timeouts and parsing a pinned server address. A frame sender takes a lease from Begin or
 * BeginAsync, sends the frame, and the peer's acknowledgement passes the lease Id to Acknowledge
 * to free the slot. ClientAccess relies on Rules.CleanCode so a typed password with dashes or
 * spaces matches the form Rules.Code generates.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Drawing;

namespace RemoteHelp
{
    public sealed class Message
    {
        public string Kind, Code, Name, Id, Data, Action, Reason, Path, Signature, Token;
        public RemoteEntry[] Entries;
        public int X, Y, Key, Button, Width, Height;
        public long Size;
        public bool Control, Files, Passwordless;
    }

    public sealed class RemoteEntry
    {
        public string Id, Name, Path;
        public long Size;
        public bool Directory;
        public bool Busy, Passwordless;

        public override string ToString()
        {
            // A blank or whitespace-only name falls back to a fixed display label.
            return string.IsNullOrWhiteSpace(Name) ? "Клиент ZALRAREL" : Name;
        }
    }

    public sealed class FrameLease
    {
        public readonly string Id = Guid.NewGuid().ToString("N");
        /// <summary>
        /// Continuations run asynchronously so that code awaiting Task does not run inline inside
        /// Acknowledge or Dispose while the window's lock is held.
        /// </summary>
        internal readonly TaskCompletionSource<bool> Completion = new TaskCompletionSource<bool>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        public long SentAt;
        public int Bytes;
        public Task Task { get { return Completion.Task; } }
    }

    public sealed class FrameWindow : IDisposable
    {
        readonly object sync = new object();
        readonly SemaphoreSlim slots;
        readonly Dictionary<string, FrameLease> pending =
            new Dictionary<string, FrameLease>();
        readonly CancellationTokenSource stopped = new CancellationTokenSource();
        bool disposed;

        public FrameWindow() : this(1) { }

        public FrameWindow(int capacity)
        {
            // The semaphore count is the number of free slots, and each pending lease holds
            // exactly one of them.
            if (capacity < 1 || capacity > 3)
                throw new ArgumentOutOfRangeException("capacity");
            slots = new SemaphoreSlim(capacity, capacity);
        }

        public int Count { get { lock (sync) return pending.Count; } }

        FrameLease Allocate()
        {
            lock (sync)
            {
                // A slot was already taken by the caller, so it is handed back before throwing to
                // keep the free-slot count consistent.
                if (disposed)
                {
                    slots.Release();
                    throw new ObjectDisposedException("FrameWindow");
                }
                var lease = new FrameLease();
                pending.Add(lease.Id, lease);
                return lease;
            }
        }

        public FrameLease Begin()
        {
            // Wait(0) never blocks: with capacity 1 and one unacknowledged lease, a second Begin
            // throws at once.
            if (!slots.Wait(0))
                throw new InvalidOperationException("Окно передачи экрана заполнено.");
            return Allocate();
        }

        public async Task<FrameLease> BeginAsync()
        {
            // Waits until a slot frees; after Dispose cancels the token this throws
            // OperationCanceledException instead.
            await slots.WaitAsync(stopped.Token);
            return Allocate();
        }

        public Task DrainAsync()
        {
            lock (sync)
            {
                // Snapshot taken under the lock, so leases added later are not awaited; an empty
                // window yields an already completed task, and leases cancelled by Dispose make
                // the result cancelled.
                var tasks = new Task[pending.Count];
                int index = 0;
                foreach (var lease in pending.Values) tasks[index++] = lease.Task;
                return Task.WhenAll(tasks);
            }
        }

        public FrameLease Acknowledge(string id)
        {
            lock (sync)
            {
                FrameLease lease;
                // A null, unknown or already acknowledged id releases nothing, so a repeated
                // acknowledgement cannot free the same slot twice.
                if (id == null || !pending.TryGetValue(id, out lease)) return null;
                pending.Remove(id);
                lease.Completion.TrySetResult(true);
                slots.Release();
                return lease;
            }
        }

        public void Dispose()
        {
            lock (sync)
            {
                if (disposed) return;
                disposed = true;
                // Wakes any BeginAsync waiter with a cancellation and cancels every pending lease
                // task; slots held by those leases are not returned.
                stopped.Cancel();
                foreach (var lease in pending.Values)
                    lease.Completion.TrySetCanceled();
                pending.Clear();
            }
        }
    }

    public sealed class ClientAccess
    {
        readonly byte[] salt, hash;
        DateTime retryAfter = DateTime.MinValue;
        int failures;
        public bool Passwordless;

        public ClientAccess(string password, bool passwordless)
        {
            // Exactly 12 characters from the alphabet without I, O, 0 and 1, the same symbols
            // Rules.Code draws from.
            Rules.Require(password != null &&
                Regex.IsMatch(password, "\\A[A-HJ-NP-Z2-9]{12}\\z"),
                "Обновите клиентскую программу: нужен пароль сеанса.");
            // Only an HMAC keyed with a random per-instance salt is kept, never the password text.
            salt = new byte[32];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(salt);
            hash = Hash(password);
            Passwordless = passwordless;
        }

        byte[] Hash(string value)
        {
            using (var hmac = new HMACSHA256(salt))
                return hmac.ComputeHash(Encoding.UTF8.GetBytes(value));
        }

        public bool Check(string password)
        {
            if (Passwordless) return true;
            // Failures are counted in one-minute windows that start at the first check after the
            // previous window ends; if a window opens at second 0, five wrong tries by second 20
            // make every check fail, even a correct one, until second 60.
            if (DateTime.UtcNow >= retryAfter)
            {
                failures = 0;
                retryAfter = DateTime.UtcNow.AddMinutes(1);
            }
            if (failures >= 5) return false;
            // Input longer than 64 characters is hashed as an empty string and counts as a
            // failure; cleaning lets "ABCD-EFGH-JKLM" match "ABCDEFGHJKLM".
            var candidate = Hash(password != null && password.Length <= 64
                ? Rules.CleanCode(password) : "");
            int diff = 0;
            // All 32 bytes are compared without an early exit, so the time taken does not depend
            // on where the first mismatch is.
            for (int i = 0; i < hash.Length; i++) diff |= hash[i] ^ candidate[i];
            if (diff == 0) return true;
            failures++;
            return false;
        }
    }

    public static class Rules
    {
        /// <summary>
        /// Limits: 2 MiB per message, 48 KiB per chunk, 4 GiB per file.
        /// </summary>
        public const int MaxMessage = 2097152;
        public const int ChunkSize = 49152;
        public const long MaxFile = 4294967296L;

        public static string Pin(X509Certificate cert)
        {
            // Uppercase hex of the SHA-256 of the raw certificate, 64 characters, the same form
            // Endpoint.Parse stores.
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(cert.GetRawCertData())).Replace("-", "");
        }

        public static string Code()
        {
            const string alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
            byte[] data = new byte[12];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(data);
            var text = new StringBuilder();
            // The alphabet has 32 symbols and 256 is a multiple of 32, so b % 32 picks each symbol
            // with equal chance.
            foreach (byte b in data) text.Append(alphabet[b % alphabet.Length]);
            return text.ToString();
        }

        public static string RandomToken()
        {
            byte[] data = new byte[32];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(data);
            return Convert.ToBase64String(data);
        }

        public static string CleanCode(string code)
        {
            return (code ?? "").Replace("-", "").Replace(" ", "").Trim().ToUpperInvariant();
        }

        public static string SafeName(string name)
        {
            // Keeps only the last segment after either slash: "../docs/a:b.txt." becomes
            // "a:b.txt.", then "a_b.txt." after invalid characters are replaced, then "a_b.txt"
            // once trailing dots are trimmed.
            name = (name ?? "").Replace('/', '\\');
            name = name.Substring(name.LastIndexOf('\\') + 1);
            foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            name = name.Trim().TrimEnd('.');
            // Long names keep their last 160 characters so the extension survives.
            if (name.Length > 160) name = name.Substring(name.Length - 160);
            string leaf = Path.GetFileNameWithoutExtension(name).ToUpperInvariant();
            // Empty results and reserved device names such as "nul.txt" (leaf "NUL") or "COM1" are
            // replaced by a fixed fallback name.
            return name.Length == 0 || leaf == "CON" || leaf == "PRN" || leaf == "AUX" ||
                leaf == "NUL" || Regex.IsMatch(leaf, "^(COM|LPT)[0-9]$") ? "received-file.bin" : name;
        }

        public static void Require(bool condition, string reason)
        {
            if (!condition) throw new InvalidDataException(reason);
        }

        public static void Background(Func<Task> action)
        {
            // The continuation reads the fault's exception, which marks it observed.
            Task.Run(action).ContinueWith(delegate(Task t) { _ = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
        }

        public static async Task<T> Timeout<T>(Task<T> task, int milliseconds)
        {
            // On timeout the task is not cancelled and keeps running; otherwise awaiting it
            // rethrows its own exception.
            if (await Task.WhenAny(task, Task.Delay(milliseconds)) != task)
                throw new TimeoutException("Время ожидания истекло.");
            return await task;
        }

        public static async Task Timeout(Task task, int milliseconds)
        {
            if (await Task.WhenAny(task, Task.Delay(milliseconds)) != task)
                throw new TimeoutException("Время ожидания истекло.");
            await task;
        }
    }

    public sealed class Endpoint
    {
        public string Host, Fingerprint;
        public int Port;

        public static Endpoint Parse(string text)
        {
            string[] parts = (text ?? "").Trim().Split('|');
            // Expected form is rh1|host|port|fingerprint with a 64-digit hex SHA-256 pin; ToString
            // rebuilds the same form.
            Rules.Require(parts.Length == 4 && parts[0] == "rh1", "Нужна строка сервера rh1|адрес|порт|отпечаток.");
            Rules.Require(parts[1].Length > 0 && parts[1].Length <= 253 &&
                Uri.CheckHostName(parts[1]) != UriHostNameType.Unknown, "Некорректный адрес сервера.");
            int port;
            Rules.Require(int.TryParse(parts[2], out port) && port > 0 && port <= 65535, "Некорректный порт.");
            Rules.Require(Regex.IsMatch(parts[3], "\\A[0-9A-Fa-f]{64}\\z"), "Некорректный отпечаток сертификата.");
            // The fingerprint is uppercased so it compares directly with the output of Rules.Pin.
            return new Endpoint { Host = parts[1], Port = port, Fingerprint = parts[3].ToUpperInvariant() };
        }

        public override string ToString()
        {
            return "rh1|" + Host + "|" + Port + "|" + Fingerprint;
        }
    }
}
