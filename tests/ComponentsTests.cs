/*
 * Exercises the RemoteHelp rules through xUnit: session-code checking and lockout, the frame
 * window's capacity, waiting, draining and disposal, endpoint parsing and certificate pinning,
 * received-file name cleaning, random tokens, background actions, timeouts and messages read from
 * JSON. Each test drives one component on its own, and the async tests bound their waits with
 * Rules.Timeout so that a hang fails the test rather than blocking it.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using RemoteHelp;
using Xunit;

namespace RemoteHelp.Tests
{
    public class SessionCodeTests
    {
        [Fact]
        public void CodeTypedBackInLowerCaseWithDashesAndSpacesPasses()
        {
            string code = Rules.Code();
            // Codes are twelve characters from an alphabet without I, O, 0 or 1.
            Assert.Matches("\\A[ABCDEFGHJKLMNPQRSTUVWXYZ23456789]{12}\\z", code);
            // Check ignores case, dashes and spaces, so a code written as abcd-efgh - jkmn still
            // matches ABCDEFGHJKMN.
            string typed = (code.Substring(0, 4) + "-" + code.Substring(4, 4) + " - " + code.Substring(8)).ToLowerInvariant();
            Assert.True(new ClientAccess(code, false).Check(typed));
        }

        [Fact]
        public void WrongEmptyNullAndOverlongInputsFailThenFiveLockTheRightCodeOut()
        {
            // This fixed code uses only alphabet letters, so the constructor accepts it.
            string code = "ABCDEFGHJKMN";
            var access = new ClientAccess(code, false);
            Assert.False(access.Check("ABCDEFGHJKMP"));
            Assert.False(access.Check(""));
            Assert.False(access.Check(null));
            // Cleans to the right code, but is over 64 characters.
            Assert.False(access.Check(new string('-', 53) + code));
            // Four failures have been counted so far, which is below the limit, so the right code
            // still passes.
            Assert.True(access.Check(code));
            // This is the fifth failure; the success before it did not reset the count.
            Assert.False(access.Check("ZZZZZZZZZZZZ"));
            // Once five failures are counted, even the right code is refused.
            Assert.False(access.Check(code));
        }

        [Fact]
        public void PasswordlessAccessAcceptsAnyInput()
        {
            // With the second argument true, the check passes whatever is typed.
            Assert.True(new ClientAccess(Rules.Code(), true).Check("wrong"));
        }

        [Theory]
        [InlineData(null)]
        [InlineData("ABCDEFGHJKMO")]
        [InlineData("abcdefghjkmn")]
        public void MalformedCodeInTheConstructorThrows(string code)
        {
            // Null, a letter outside the alphabet (O) and lowercase letters all fail with the same
            // message.
            var e = Assert.Throws<InvalidDataException>(() => new ClientAccess(code, false));
            Assert.Equal("Обновите клиентскую программу: нужен пароль сеанса.", e.Message);
        }
    }

    public class FrameWindowTests
    {
        [Fact]
        public void BeginUntilTheWindowIsFullThenThrows()
        {
            // Capacity 2 admits two leases; the third Begin throws instead of waiting and leaves
            // the count at 2.
            var window = new FrameWindow(2);
            window.Begin();
            window.Begin();
            Assert.Throws<InvalidOperationException>(() => window.Begin());
            Assert.Equal(2, window.Count);
        }

        [Fact]
        public async Task BeginAsyncGetsTheSlotThatAcknowledgeFrees()
        {
            // The default capacity is one, so BeginAsync stays pending while the first lease is
            // out.
            var window = new FrameWindow();
            var first = window.Begin();
            var waiting = window.BeginAsync();
            Assert.False(waiting.IsCompleted);
            // Acknowledge hands back the same lease object and completes its task.
            Assert.Same(first, window.Acknowledge(first.Id));
            await first.Task;
            // The freed slot goes to the waiter, so the count is 1 again, under a new id.
            var second = await Rules.Timeout(waiting, 5000);
            Assert.NotEqual(first.Id, second.Id);
            Assert.Equal(1, window.Count);
        }

        [Fact]
        public void UnknownOrRepeatedIdsDoNotEnlargeTheWindow()
        {
            var window = new FrameWindow();
            var lease = window.Begin();
            Assert.NotNull(window.Acknowledge(lease.Id));
            // A repeated id, an unknown id and null all return null without freeing a slot, so
            // after one new Begin the window is full again.
            Assert.Null(window.Acknowledge(lease.Id));
            Assert.Null(window.Acknowledge("unknown"));
            Assert.Null(window.Acknowledge(null));
            window.Begin();
            Assert.Throws<InvalidOperationException>(() => window.Begin());
        }

        [Fact]
        public async Task DrainAsyncWaitsForFramesInFlight()
        {
            var window = new FrameWindow(3);
            // An empty window counts as drained at once.
            Assert.True(window.DrainAsync().IsCompleted);
            var first = window.Begin();
            var second = window.Begin();
            var drained = window.DrainAsync();
            window.Acknowledge(first.Id);
            // The short wait would expose a drain that finishes too early; with one frame still
            // out, it must stay pending.
            await Task.Delay(50);
            Assert.False(drained.IsCompleted);
            window.Acknowledge(second.Id);
            await Rules.Timeout(drained, 5000);
        }

        [Fact]
        public async Task DisposeCancelsPendingLeasesAndAWaitingBeginAsync()
        {
            var window = new FrameWindow();
            var lease = window.Begin();
            var waiting = window.BeginAsync();
            // Disposal cancels both the outstanding lease's task and the pending BeginAsync, and
            // it empties the window.
            window.Dispose();
            Assert.True(lease.Task.IsCanceled);
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => waiting);
            Assert.Equal(0, window.Count);
        }

        [Fact]
        public void BeginOnADisposedWindowThrowsEveryTime()
        {
            var window = new FrameWindow();
            window.Dispose();
            // Disposal is final: every later Begin throws, not just the first.
            Assert.Throws<ObjectDisposedException>(() => window.Begin());
            Assert.Throws<ObjectDisposedException>(() => window.Begin());
        }

        [Theory]
        [InlineData(0)]
        [InlineData(4)]
        public void CapacityOutsideOneToThreeThrows(int capacity)
        {
            // Only capacities from 1 to 3 are allowed, so 0 and 4 are both rejected.
            Assert.Throws<ArgumentOutOfRangeException>(() => new FrameWindow(capacity));
        }
    }

    public class EndpointTests
    {
        const string Hex = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";

        [Fact]
        public void ParseTrimsUpperCasesAndWritesTheSameStringBack()
        {
            // Surrounding spaces are trimmed and the lowercase fingerprint becomes uppercase;
            // ToString rebuilds the canonical string.
            var endpoint = Endpoint.Parse("  rh1|relay.example.test|4433|" + Hex + " ");
            Assert.Equal("relay.example.test", endpoint.Host);
            Assert.Equal(4433, endpoint.Port);
            Assert.Equal(Hex.ToUpperInvariant(), endpoint.Fingerprint);
            Assert.Equal("rh1|relay.example.test|4433|" + Hex.ToUpperInvariant(), endpoint.ToString());
        }

        /// <summary>
        /// Each case spoils one part: the version tag, a host with a space, a port above 65535, and
        /// a fingerprint containing the non-hex letter g.
        /// </summary>
        [Theory]
        [InlineData("rh2|relay.example.test|4433|" + Hex, "Нужна строка сервера rh1|адрес|порт|отпечаток.")]
        [InlineData("rh1|relay example|4433|" + Hex, "Некорректный адрес сервера.")]
        [InlineData("rh1|relay.example.test|65536|" + Hex, "Некорректный порт.")]
        [InlineData("rh1|relay.example.test|4433|" + "0123456789abcdeg0123456789abcdef0123456789abcdef0123456789abcdef",
            "Некорректный отпечаток сертификата.")]
        public void EachBadPartThrowsItsOwnMessage(string text, string message)
        {
            Assert.Equal(message, Assert.Throws<InvalidDataException>(() => Endpoint.Parse(text)).Message);
        }

        [Fact]
        public void PinIsTheUpperCaseSha256OfTheCertificate()
        {
            // pin.der is read from the test output folder; the expected value is 64 uppercase hex
            // digits, the size of one SHA-256 hash.
            var cert = new X509Certificate(File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pin.der")));
            Assert.Equal("E5628A43A037B63CCB4C42FFBFA506E6479A6C5168501556D039143C8F9F2212", Rules.Pin(cert));
        }
    }

    public class SafeNameTests
    {
        /// <summary>
        /// Only the segment after the last slash or backslash survives. Spaces and trailing dots
        /// are trimmed, and NUL becomes an underscore. Reserved device names (even with an
        /// extension), empty names and .. fall back to received-file.bin.
        /// </summary>
        [Theory]
        [InlineData("a/../b.txt", "b.txt")]
        [InlineData("a\\..\\b.txt", "b.txt")]
        [InlineData("  report.txt.. ", "report.txt")]
        [InlineData("a\0b.txt", "a_b.txt")]
        [InlineData("up/con.txt", "received-file.bin")]
        [InlineData("LPT1", "received-file.bin")]
        [InlineData("", "received-file.bin")]
        [InlineData("..", "received-file.bin")]
        public void ReceivedNamesAreMadeSafe(string name, string expected)
        {
            Assert.Equal(expected, Rules.SafeName(name));
        }

        [Fact]
        public void LongNameKeepsItsLast160CharactersWithTheExtension()
        {
            // The input has 304 characters and only the last 160 are kept, 156 b's plus .txt, so
            // the a's and 44 b's are dropped.
            string name = Rules.SafeName(new string('a', 100) + new string('b', 200) + ".txt");
            Assert.Equal(new string('b', 156) + ".txt", name);
        }
    }

    public class TokenTests
    {
        [Fact]
        public void TokenIs44Base64CharactersOf32RandomBytes()
        {
            string token = Rules.RandomToken();
            // 32 bytes in Base64 take 11 four-character groups, which is 44 characters including
            // one padding sign.
            Assert.Equal(44, token.Length);
            Assert.Equal(32, Convert.FromBase64String(token).Length);
            Assert.NotEqual(token, Rules.RandomToken());
        }
    }

    public class BackgroundTests
    {
        [Fact]
        public async Task BackgroundRunsItsAction()
        {
            var ran = new TaskCompletionSource<bool>();
            // Background takes a Task-returning delegate; this one sets the flag and completes at
            // once.
            Rules.Background(() => { ran.SetResult(true); return Task.CompletedTask; });
            Assert.True(await Rules.Timeout(ran.Task, 5000));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static void StartFailingAction(ManualResetEventSlim started)
        {
            Rules.Background(() => { started.Set(); throw new InvalidOperationException("background boom"); });
        }

        [Fact]
        public void FailingActionLeavesNoUnobservedException()
        {
            bool unobserved = false;
            EventHandler<UnobservedTaskExceptionEventArgs> handler = (sender, e) =>
            {
                if (e.Exception.InnerExceptions.Any(x => x.Message == "background boom")) unobserved = true;
            };
            TaskScheduler.UnobservedTaskException += handler;
            try
            {
                var started = new ManualResetEventSlim();
                var thread = new Thread(() => StartFailingAction(started));
                thread.Start();
                thread.Join();
                Assert.True(started.Wait(5000));
                // Unobserved task exceptions are reported when the faulted task is finalized, so
                // collecting repeatedly gives that report a chance to fire.
                for (int i = 0; i < 5; i++)
                {
                    Thread.Sleep(100);
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                }
                // Background must observe the failure itself; otherwise the handler would have
                // seen background boom.
                Assert.False(unobserved);
            }
            finally
            {
                TaskScheduler.UnobservedTaskException -= handler;
            }
        }
    }

    public class TimeoutTests
    {
        [Fact]
        public async Task TimeoutPassesAResultInTimeAndThrowsWhenTheTaskIsLate()
        {
            Assert.Equal(7, await Rules.Timeout(Task.FromResult(7), 5000));
            var never = new TaskCompletionSource<int>().Task;
            await Assert.ThrowsAsync<TimeoutException>(() => Rules.Timeout(never, 50));
            // The non-generic overload times out the same way.
            await Assert.ThrowsAsync<TimeoutException>(() => Rules.Timeout((Task)never, 50));
        }

        [Fact]
        public async Task TimeoutRethrowsTheTasksOwnException()
        {
            var failed = Task.FromException<int>(new InvalidOperationException("own"));
            await Assert.ThrowsAsync<InvalidOperationException>(() => Rules.Timeout(failed, 5000));
            // A faulted task rethrows its own exception, not a TimeoutException, in both
            // overloads.
            await Assert.ThrowsAsync<InvalidOperationException>(() => Rules.Timeout((Task)failed, 5000));
        }
    }

    public class MessageTests
    {
        [Fact]
        public void EntriesReadFromJsonShowTheirNameOrTheDefaultLabel()
        {
            // Entry 2 has a blank name and entry 3 has none; both show the same default label.
            var message = new JavaScriptSerializer().Deserialize<Message>(
                "{\"Kind\":\"list\",\"Entries\":[{\"Id\":\"1\",\"Name\":\"Desk\"},{\"Id\":\"2\",\"Name\":\" \"},{\"Id\":\"3\"}]}");
            Assert.Equal("list", message.Kind);
            Assert.Equal(new[] { "1", "2", "3" }, message.Entries.Select(e => e.Id));
            Assert.Equal("Desk", message.Entries[0].ToString());
            Assert.StartsWith("Клиент ", message.Entries[1].ToString());
            Assert.Equal(message.Entries[1].ToString(), message.Entries[2].ToString());
        }
    }
}
