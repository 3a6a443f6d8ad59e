/*
 * Unit tests for the client's model logic, each driving one type through a fake clock or literal
 * inputs. Types that depend on time take a millisecond clock function. The tests set it by hand to
 * hit exact boundaries, including a clock that moves backwards. The release tests build a valid
 * manifest and change one field at a time, so each refusal is tied to a single rule.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Connect.Updates;
using EllaRel.Windows;
using Xunit;

namespace Connect.Tests
{
    public class ModelTests
    {
        /// <summary>
        /// Minimal input event that carries only a type, used where coordinates do not matter.
        /// </summary>
        private static Dictionary<string, object> Event(string type) => new Dictionary<string, object> { { "type", type } };

        [Fact]
        public void InputQueueCoalescesConsecutiveMovesOnly()
        {
            // Of a run of consecutive moves, only the latest is kept. The two moves collapse into
            // the second object itself, the button ends the run, and the trailing move stays,
            // giving three queued events.
            LatestInputQueue queue = new LatestInputQueue(() => 0);
            queue.Enqueue(InputGeometry.Pointer("move", 1, 1, 10, 10));
            Dictionary<string, object> latest = InputGeometry.Pointer("move", 5, 5, 10, 10);
            queue.Enqueue(latest);
            queue.Enqueue(Event("button"));
            queue.Enqueue(Event("move"));
            Assert.Equal(3, queue.Count);
            Assert.Same(latest, queue.Dequeue());
            Assert.Equal("button", queue.Dequeue()["type"]);
        }

        [Fact]
        public void InputQueueExpiresAfterOneSecondFromItsOldestEvent()
        {
            // Expiry is measured from the oldest queued event: the key queued at 0 is not expired
            // at 999 and is expired at 1000.
            long now = 0;
            LatestInputQueue queue = new LatestInputQueue(() => now);
            Assert.False(queue.Expired);
            queue.Enqueue(Event("key"));
            now = 500;
            queue.Enqueue(Event("move"));
            now = 999;
            Assert.False(queue.Expired);
            now = 1000;
            Assert.True(queue.Expired);
            // Removing the key leaves the move queued at 500 as the oldest, so time 1000 is no
            // longer expired.
            queue.Dequeue();
            Assert.False(queue.Expired);
            // A clock earlier than the oldest event's time also counts as expired.
            now = 400;
            Assert.True(queue.Expired);
            queue.Clear();
            Assert.False(queue.Expired);
        }

        [Fact]
        public void PointerPositionsAreClampedToTheScreen()
        {
            // An x of -20 on a width of 200 clamps to 0, and a y of 300 on a height of 100 clamps
            // to 1.
            Dictionary<string, object> pointer = InputGeometry.Pointer("button", -20, 300, 200, 100);
            Assert.Equal(0d, pointer["x"]);
            Assert.Equal(1d, pointer["y"]);
            Assert.Equal(0.25, InputGeometry.Normalize(50, 200));
            // A zero size yields 0 instead of dividing by zero.
            Assert.Equal(0d, InputGeometry.Normalize(50, 0));
        }

        [Fact]
        public void FrameClockIsFreshForFiveSecondsAndExpiresAfterSixtyWithoutAFrame()
        {
            long now = 1000;
            SessionFrameClock clock = new SessionFrameClock(() => now);
            Assert.False(clock.Fresh);
            clock.Begin();
            now = 40000;
            clock.ExpectFrame();
            // The sixty seconds count from Begin at 1000, so the clock expires at 61000 even
            // though ExpectFrame came at 40000.
            now = 60999;
            Assert.False(clock.Expired);
            now = 61000;
            Assert.True(clock.Expired);
            // Presenting a frame at 61000 clears expiry and opens the five-second freshness
            // window: fresh through 65999, stale at 66000.
            clock.Presented();
            Assert.False(clock.Expired);
            now = 65999;
            Assert.True(clock.Fresh);
            now = 66000;
            Assert.False(clock.Fresh);
            // Duration counts from Begin: 66000 minus 1000 gives 65 seconds.
            Assert.Equal(TimeSpan.FromSeconds(65), clock.Duration);
            clock.Reset();
            Assert.False(clock.HasFrame);
            Assert.Equal(TimeSpan.Zero, clock.Duration);
        }

        [Fact]
        public void ComputerIsOnlineOnlyWhenReportedOnlineWithinFortyFiveSeconds()
        {
            // Online needs both status online and a last_seen within 45 seconds. Thirty seconds
            // passes, fifty fails, and a timestamp that cannot be parsed counts as offline.
            Assert.True(new Computer { status = "online", last_seen = DateTime.UtcNow.AddSeconds(-30).ToString("o") }.Online);
            Assert.False(new Computer { status = "online", last_seen = DateTime.UtcNow.AddSeconds(-50).ToString("o") }.Online);
            Assert.False(new Computer { status = "offline", last_seen = DateTime.UtcNow.ToString("o") }.Online);
            Assert.False(new Computer { status = "online", last_seen = "yesterday" }.Online);
            // Group is Computers with no organization, only the organization for the General
            // group, and otherwise both joined with " / ".
            Assert.Equal("Computers", new Computer().Group);
            Assert.Equal("Clinic", new Computer { organization_name = "Clinic", group_name = "General" }.Group);
            Assert.Equal("Clinic / Front desk", new Computer { organization_name = "Clinic", group_name = "Front desk" }.Group);
        }

        [Fact]
        public void OrganizationEnrollsOnlyWhenActiveWithAFreeSeat()
        {
            // Enrollment needs an active organization whose device_count is below seat_limit.
            Assert.True(new Organization { status = "active", device_count = 1, seat_limit = 2 }.CanEnroll);
            Assert.False(new Organization { status = "active", device_count = 2, seat_limit = 2 }.CanEnroll);
            Assert.False(new Organization { status = "suspended", device_count = 0, seat_limit = 2 }.CanEnroll);
        }

        [Fact]
        public void ReleaseVersionsOrderPreviewsBeforeTheRelease()
        {
            Assert.True(ReleasePolicy.Newer("1.0.17", "1.0.16"));
            Assert.True(ReleasePolicy.Newer("1.1.0", "1.0.99"));
            Assert.False(ReleasePolicy.Newer("1.0.16", "1.0.16"));
            // A preview sorts before its own release, previews compare by number, and any preview
            // is newer than the previous release.
            Assert.False(ReleasePolicy.Newer("1.0.17-preview.1", "1.0.17"));
            Assert.True(ReleasePolicy.Newer("1.0.17-preview.2", "1.0.17-preview.1"));
            Assert.True(ReleasePolicy.Newer("1.0.17-preview.1", "1.0.16"));
            // Each malformed version throws: only two parts, a leading zero, a label other than
            // preview, a v prefix, and null.
            foreach (string bad in new[] { "1.0", "01.0.1", "1.0.1-beta.1", "v1.0.1", null })
                Assert.Throws<FormatException>(() => ReleasePolicy.Newer(bad, "1.0.0"));
        }

        /// <summary>
        /// Builds a manifest that Select accepts, with one windows release whose url lies under
        /// ReleasePolicy.Origin. The optional change edits that release before it is stored, so
        /// each caller breaks exactly one field.
        /// </summary>
        private static ReleaseManifest Manifest(Action<ReleaseInfo> change = null)
        {
            ReleaseInfo release = new ReleaseInfo { version = "1.0.17", url = ReleasePolicy.Origin + "/get/windows", sha256 = new string('a', 64), size = 1000, notes = "Fixes" };
            change?.Invoke(release);
            ReleaseManifest manifest = new ReleaseManifest { schema = 1 };
            manifest.releases["windows"] = release;
            return manifest;
        }

        [Fact]
        public void ReleaseSelectionRefusesEachInvalidManifest()
        {
            Assert.Equal("1.0.17", ReleasePolicy.Select(Manifest(), "windows").version);
            // Select refuses a missing platform, a null manifest, schema 2, the agent entry and a
            // null release.
            Assert.Throws<FormatException>(() => ReleasePolicy.Select(Manifest(), "linux"));
            Assert.Throws<FormatException>(() => ReleasePolicy.Select(null, "windows"));
            Assert.Throws<FormatException>(() => ReleasePolicy.Select(new ReleaseManifest { schema = 2 }, "windows"));
            Assert.Throws<FormatException>(() => ReleasePolicy.Select(Manifest(), "agent"));
            ReleaseManifest empty = Manifest();
            empty.releases["windows"] = null;
            Assert.Throws<FormatException>(() => ReleasePolicy.Select(empty, "windows"));
            // Each change breaks one rule: a version that is not numeric, a url outside the
            // origin, an upper-case hash, a zero size, a size one byte over 512 MiB, and notes
            // over 1000 characters.
            foreach (Action<ReleaseInfo> change in new Action<ReleaseInfo>[] {
                r => r.version = "latest",
                r => r.url = "https://example.invalid/get/windows",
                r => r.sha256 = new string('A', 64),
                r => r.size = 0,
                r => r.size = 512L * 1024 * 1024 + 1,
                r => r.notes = new string('n', 1001) })
                Assert.Throws<FormatException>(() => ReleasePolicy.Select(Manifest(change), "windows"));
        }

        [Fact]
        public void DownloadIsKeptOnlyWithTheAnnouncedSizeAndHash()
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, "abc");
            // The size and hash describe the three bytes "abc". The check passes only while both
            // match, and a missing file gives false instead of throwing.
            ReleaseInfo release = new ReleaseInfo { size = 3, sha256 = "ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad" };
            Assert.True(WindowsUpdates.VerifyDownload(path, release));
            release.size = 4;
            Assert.False(WindowsUpdates.VerifyDownload(path, release));
            release.size = 3;
            File.WriteAllText(path, "abd");
            Assert.False(WindowsUpdates.VerifyDownload(path, release));
            File.Delete(path);
            Assert.False(WindowsUpdates.VerifyDownload(path, release));
        }
    }
}
