/*
 * Tests the path payload passed between instances, the context-menu registration check, and where
 * MediaInfoLocator searches. Only the locator test changes PATH, and it restores the old value in
 * finally.
 */
using System;
using System.IO;
using MediaInfoViewer.Services;
using Xunit;

namespace MediaInfoViewer.Tests
{
    public class ServiceTests
    {
        [Fact]
        public void ForwardedPathsSurviveThePayload()
        {
            // Backslashes, non-ASCII characters, spaces and forward slashes must all survive the
            // encode–decode round trip.
            var paths = new[] { @"C:\视频\a b.mkv", "/tmp/x.mp4" };
            Assert.Equal(paths, SingleInstanceService.DecodePaths(SingleInstanceService.EncodePaths(paths)));
            // Empty segments are kept; the window skips them.
            Assert.Equal(new[] { "a", "", "b" }, SingleInstanceService.DecodePaths("a\n\nb"));
            // A null list encodes to a payload that decodes to no paths.
            Assert.Empty(SingleInstanceService.DecodePaths(SingleInstanceService.EncodePaths(null)));
        }

        [Fact]
        public void RegisteredContextMenuIsSeenForItsExeOnly()
        {
            var dir = JobTests.TempDir();
            var exe = Path.Combine(dir, "MediaInfoViewer.exe");
            ContextMenuRegistrar.Register(exe);

            // Registration writes one entry per media extension, and the count is checked against
            // that list.
            Assert.Equal(ContextMenuRegistrar.MediaExtensions.Length, ContextMenuRegistrar.RegisteredCount(exe));
            Assert.True(ContextMenuRegistrar.IsRegistered(exe));
            Assert.False(ContextMenuRegistrar.IsRegistered(Path.Combine(dir, "Other.exe")));
            // An empty exe path is never seen as registered.
            Assert.False(ContextMenuRegistrar.IsRegistered(""));
        }

        [Fact]
        public void LocatorLooksInTheStartFolderFourFoldersUpThenPath()
        {
            var root = JobTests.TempDir();
            var exe = Path.Combine(root, "MediaInfo.exe");
            File.WriteAllText(exe, "");
            var fourUp = Directory.CreateDirectory(Path.Combine(root, "1", "2", "3", "4")).FullName;
            var fiveUp = Directory.CreateDirectory(Path.Combine(fourUp, "5")).FullName;

            // The search starts in the start folder and walks up four parents, so "5" is one level
            // too deep.
            Assert.Equal(exe, MediaInfoLocator.Find(root));
            Assert.Equal(exe, MediaInfoLocator.Find(fourUp));
            Assert.Null(MediaInfoLocator.Find(fiveUp));

            var oldPath = Environment.GetEnvironmentVariable("PATH");
            try
            {
                Environment.SetEnvironmentVariable("PATH", root);
                // With PATH set to root, the five-deep start is found through PATH instead.
                Assert.Equal(exe, MediaInfoLocator.Find(fiveUp));
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", oldPath);
            }
        }
    }
}
