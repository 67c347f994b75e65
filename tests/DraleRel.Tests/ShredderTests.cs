using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Services;
using Services.DriveShredder;
using Services.FileShred;
using Services.Interfaces.DriveShredder;
using Services.Models.Antispyware;
using Services.Models.FileShred;
using Xunit;

namespace DraleRel.Tests
{
    public class ShredderTests
    {
        public ShredderTests() { TestData.Isolate(); }

        static List<FileShredProgressInfo> Shred(IEnumerable<string> paths, ShredType type, CancellationToken token = default(CancellationToken))
        {
            var reports = new List<FileShredProgressInfo>();
            var svc = new FileShredService();
            svc.Subscribe(reports.Add);
            svc.ShredAsync(paths, (ulong)paths.Count(), type, token).GetAwaiter().GetResult();
            return reports;
        }

        [Fact]
        public void ShreddedFileIsGoneAndNoCopyIsLeft()
        {
            var dir = TestData.NewFolder();
            var file = Path.Combine(dir, "secret.txt");
            File.WriteAllText(file, new string('s', 100000));
            File.SetAttributes(file, FileAttributes.ReadOnly);

            var report = Assert.Single(Shred(new[] { file }, ShredType.Overwrite3));

            Assert.Equal(FileShredStatus.Success, report.Status);
            Assert.Equal(file, report.CurrentFile);
            Assert.Equal(1ul, report.ShredFileIndex);
            Assert.Empty(Directory.GetFileSystemEntries(dir));
        }

        [Fact]
        public void LockedAndMissingFilesReportWhyTheyStay()
        {
            var dir = TestData.NewFolder();
            var locked = Path.Combine(dir, "open.db");
            File.WriteAllText(locked, "data");
            var missing = Path.Combine(dir, "gone.txt");
            List<FileShredProgressInfo> reports;
            using (new FileStream(locked, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                reports = Shred(new[] { locked, missing }, ShredType.Overwrite7);

            Assert.Equal(new[] { FileShredStatus.InUse, FileShredStatus.FileNotFound }, reports.Select(r => r.Status).ToArray());
            Assert.Equal(new[] { 1ul, 2ul }, reports.Select(r => r.ShredFileIndex).ToArray());
            Assert.Equal("data", File.ReadAllText(locked));
        }

        [Fact]
        public void FolderIsShreddedFileByFileAndRemoved()
        {
            var dir = Path.Combine(TestData.NewFolder(), "folder");
            Directory.CreateDirectory(Path.Combine(dir, "sub", "deeper"));
            File.WriteAllText(Path.Combine(dir, "a.txt"), "a");
            File.WriteAllText(Path.Combine(dir, "sub", "deeper", "b.txt"), "b");

            var reports = Shred(new[] { dir }, ShredType.SimpleDeletion);

            Assert.Equal(2, reports.Count(r => r.Status == FileShredStatus.Success));
            Assert.Equal(2ul, reports.Last().TotalShredFileCount);
            Assert.False(Directory.Exists(dir));
        }

        [Fact]
        public void CancelledRunStopsBeforeTheFiles()
        {
            var file = Path.Combine(TestData.NewFolder(), "keep.txt");
            File.WriteAllText(file, "k");
            var cts = new CancellationTokenSource();
            cts.Cancel();
            Assert.ThrowsAny<OperationCanceledException>(() => Shred(new[] { file }, ShredType.Overwrite35, cts.Token));
            Assert.True(File.Exists(file));
        }

        [Fact]
        public async System.Threading.Tasks.Task SecondShredRunReportsEachFileOnce()
        {
            var screen = new ShredderScreen();
            var results = new FennoLin.ViewModels.FileShred.FileShredResultsViewModel(screen);
            var service = new FileShredService();
            var progress = new FennoLin.ViewModels.FileShred.FileShredProgressViewModel(() => service, screen, results);
            var missing = Path.Combine(TestData.NewFolder(), "gone.txt");

            for (int run = 0; run < 2; run++)
            {
                screen.IsResultVisible = false;
                progress.Init(new FennoLin.ViewModels.FileShred.FilesShredData { Files = new[] { missing }, ShredType = ShredType.Overwrite3 });
                for (int wait = 0; wait < 200 && !screen.IsResultVisible; wait++)
                    await System.Threading.Tasks.Task.Delay(50);
                Assert.True(screen.IsResultVisible);
            }

            Assert.Single(results.Result.Errors);
        }

        class ShredderScreen : FennoLin.Interfaces.ViewModels.IFileShredderViewModel
        {
            public IEnumerable<string> FilesToShred { get; set; }
            public bool IsRecycleBinShred { get; set; }
            public bool IsRightClickShred { get; set; }
            public bool IsSelectVisible { get; set; }
            public bool IsProgressVisible { get; set; }
            public bool IsResultVisible { get; set; }
            public bool ShouldShowUpdateAfterOperation { get; set; }
            public FennoLin.ViewModels.FileShred.FileShredSelectFilesViewModel SelectVM { get; set; }
            public FennoLin.ViewModels.FileShred.FileShredProgressViewModel ProgressVM { get; set; }
            public void ResetSelection() { }
        }

        [Fact]
        public void EachShredTypeHasItsPasses()
        {
            Assert.Empty(FileShredService.PassesOf(ShredType.SimpleDeletion));
            Assert.Single(FileShredService.PassesOf(ShredType.Bleach));
            Assert.Equal(3, FileShredService.PassesOf(ShredType.Overwrite3).Length);
            Assert.Equal(7, FileShredService.PassesOf(ShredType.Overwrite7).Length);
            var gutmann = FileShredService.PassesOf(ShredType.Overwrite35);
            Assert.Equal(35, gutmann.Length);
            Assert.Equal(8, gutmann.Count(p => p == null));
        }

        [Fact]
        public void WholeDriveWipeShredsEveryFileAndReportsEachStage()
        {
            var root = TestData.NewFolder();
            Directory.CreateDirectory(Path.Combine(root, "docs", "old"));
            File.WriteAllText(Path.Combine(root, "a.txt"), "a");
            File.WriteAllText(Path.Combine(root, "docs", "old", "b.txt"), "b");
            var gone = Path.Combine(TestData.NewFolder(), "unplugged");
            var svc = new DriveShredderService();
            var reports = new List<DriveShredderProgressEventArgs>();
            svc.DriveShredderProgressUpdated += (s, e) => reports.Add(e);

            svc.StartDriveShredding(new List<SpywareOptionInfo>
            {
                new SpywareOptionInfo { DisplayName = "Stick", Paths = new[] { root }, IsDriveOption = true },
                new SpywareOptionInfo { DisplayName = "Gone", Paths = new[] { gone }, IsDriveOption = true },
            }, ShredOperation.ShredFullDrive, ShredType.Overwrite3, CancellationToken.None).Wait();

            Assert.Empty(Directory.GetFileSystemEntries(root));
            Assert.Equal(new[] { DriveShredderService.StageAnalyzing, DriveShredderService.StageShredding, DriveShredderService.StageClearing, DriveShredderService.StageFinished },
                reports.Select(r => r.Stage).Distinct().ToArray());
            Assert.Equal(2, reports.Count(r => r.Stage == DriveShredderService.StageShredding));
            Assert.All(reports, r => { Assert.Equal(1, r.CurrentDrive); Assert.Equal(2, r.TotalDrives); Assert.Equal("Stick", r.DriveName); });
            Assert.Equal(new[] { "Gone" }, svc.RemovedDrives);
            // no format here: the drive is listed as not formatted
            Assert.Equal(new[] { "Stick" }, svc.FormatFailedDrives);
        }

        [Fact]
        public void CancelledDriveWipeLeavesTheFiles()
        {
            var root = TestData.NewFolder();
            File.WriteAllText(Path.Combine(root, "a.txt"), "a");
            var svc = new DriveShredderService();
            var cts = new CancellationTokenSource();
            cts.Cancel();
            svc.StartDriveShredding(new List<SpywareOptionInfo> { new SpywareOptionInfo { DisplayName = "D", Paths = new[] { root } } },
                ShredOperation.ShredFullDrive, ShredType.SimpleDeletion, cts.Token).Wait();
            svc.CancelDriveShredding().Wait();
            Assert.True(File.Exists(Path.Combine(root, "a.txt")));
        }
    }
}
