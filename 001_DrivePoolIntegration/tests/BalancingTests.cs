/*
 * Tests of the balancing model, run on pools of HostDrive drives that by default each have one
 * 1000-byte part. EmptyFullestBalancer is a minimal BalancerBase subclass. It moves the fullest
 * drive to its Setting ratio, calls the BalanceNow action and counts how often its defaults are
 * built. Most tests call MoveFiles or SetLimit on one drive of a pool and then read back every
 * drive's proposed figures. These show how the Even, First, ForcedEven and Specific distributions,
 * fill caps, exclusions, protected data, MoveNow, limits and pool-part equalization shape the
 * result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DrivePool.Integration.Balancing;
using DrivePool.Integration.Info.Balancing;
using Xunit;
using Distributions = DrivePool.Integration.Info.Balancing.BalanceStateInfo.MoveOptions.MoveDistributions;
using FileTypes = DrivePool.Integration.Info.Balancing.BalanceStateInfo.FileTypes;
using MoveOptions = DrivePool.Integration.Info.Balancing.BalanceStateInfo.MoveOptions;

namespace DrivePool.Integration.Tests
{
    public class BalancingTests
    {
        private class EmptyFullestBalancer : BalancerBase
        {
            /// <summary>
            /// Counts the calls to GetDefaultSettings, so a test can show that Defaults is built
            /// only once.
            /// </summary>
            public int DefaultsBuilt;

            public EmptyFullestBalancer(BalancerActions balancerActions) : base(balancerActions) { }

            public override Guid Id { get { return Guid.Empty; } }
            public override string Name { get { return "Empty fullest"; } }
            public override string Description { get { return "Empties the fullest drive to the ratio in Setting."; } }

            protected override DefaultSettings GetDefaultSettings()
            {
                DefaultsBuilt++;
                return base.GetDefaultSettings();
            }

            public override void Balance(IEnumerable<BalanceStateInfo> balanceStates)
            {
                // Picks the drive with the most pooled bytes; First throws on an empty pool.
                balanceStates.OrderByDescending(bs => bs.PooledFiles).First().MoveFiles(FileTypes.AllFiles, (double)Setting);
                // Runs after the move, so a host's BalanceNow callback sees the proposed figures
                // already set.
                Actions.BalanceNow();
            }
        }

        private static ulong[] Unprotected(IEnumerable<BalanceStateInfo> drives)
        {
            return drives.Select(d => d.UnprotectedPooledFiles).ToArray();
        }

        [Fact]
        public void HostRunsBalancerWithItsSettingAndActionsAndReadsBackTheProposedFigures()
        {
            // The fullest drive holds 800 of 1000 bytes. Moving it to 0.5 sends 300 bytes away,
            // split 150 and 150 between the two equal targets.
            var drives = HostDrive.Pool(HostDrive.Drive(800, 0, 200), HostDrive.Drive(200, 0, 800), HostDrive.Drive(200, 0, 800));
            bool balanceNowCalled = false;
            var balancer = new EmptyFullestBalancer(new BalancerActions { BalanceNow = () => balanceNowCalled = true }) { Setting = 0.5 };

            balancer.Balance(drives);

            Assert.True(balanceNowCalled);
            Assert.Equal(new ulong[] { 500, 350, 350 }, Unprotected(drives));
            // Free space mirrors the moves: 200 + 300 = 500 on the emptied drive and 800 − 150 =
            // 650 on each target.
            Assert.Equal(new ulong[] { 500, 650, 650 }, drives.Select(d => d.FreeSpace));
        }

        [Fact]
        public void DefaultsAreBuiltOnceAndStartLowPriorityUnorderedAndDisabled()
        {
            // Null actions are enough here because Balance is never called.
            var balancer = new EmptyFullestBalancer(null);

            // Reading Defaults twice returns the same object and builds it once, so the value is
            // cached.
            Assert.Same(balancer.Defaults, balancer.Defaults);
            Assert.Equal(1, balancer.DefaultsBuilt);
            Assert.False(balancer.Defaults.IsHighPriority);
            Assert.False(balancer.Defaults.IsEnabled);
            Assert.Empty(balancer.Defaults.InsertAboveBalancers);
        }

        [Fact]
        public void FillTakesSharesFromEverySourceOrDrainsTheFullestFirst()
        {
            var even = HostDrive.Pool(HostDrive.Drive(200, 0, 800), HostDrive.Drive(800, 0, 200), HostDrive.Drive(200, 0, 800));
            var first = HostDrive.Pool(HostDrive.Drive(200, 0, 800), HostDrive.Drive(800, 0, 200), HostDrive.Drive(200, 0, 800));

            // Filling drive 0 from 200 to 0.4 of 1000 needs 200 bytes. Even takes them in
            // proportion to what each source holds: 800:200 gives 160 and 40, so the sources end
            // at 640 and 160.
            MoveResultInfo result = even[0].MoveFiles(FileTypes.AllFiles, 0.4, new MoveOptions(Distributions.Even));
            // First takes all 200 bytes from the fullest source, which goes from 800 to 600, and
            // leaves the other drive at 200.
            first[0].MoveFiles(FileTypes.AllFiles, 0.4, new MoveOptions(Distributions.First));

            Assert.Equal(new ulong[] { 400, 640, 160 }, Unprotected(even));
            Assert.Equal(new ulong[] { 400, 600, 200 }, Unprotected(first));
            Assert.Equal(200UL, result.BytesMoved);
            Assert.Equal(200UL, result.BytesRequestedToMove);
            Assert.Equal(1.0, result.MoveRatio);
        }

        [Fact]
        public void EmptyWithFirstDistributionFillsOneTargetBeforeTheNext()
        {
            var drives = HostDrive.Pool(HostDrive.Drive(800, 0, 200), HostDrive.Drive(200, 0, 800), HostDrive.Drive(200, 0, 800));

            // Moving 800 down to 0.5 sends 300 bytes away. With First, all of them go to drive 1
            // (200 → 500), and drive 2 stays at 200.
            drives[0].MoveFiles(FileTypes.AllFiles, 0.5, new MoveOptions(Distributions.First));

            Assert.Equal(new ulong[] { 500, 500, 200 }, Unprotected(drives));
        }

        [Fact]
        public void EmptyFillsTargetsNoFurtherThanMaximumFillRatio()
        {
            var drives = HostDrive.Pool(HostDrive.Drive(500, 0, 500), HostDrive.Drive(600, 0, 400), HostDrive.Drive(600, 0, 400));

            // 250 bytes are asked to leave (500 → 250), but each target may only rise to 0.7 of
            // 1000, from 600 to 700. So only 2 × 100 = 200 bytes move, and drive 0 ends at 300.
            MoveResultInfo result = drives[0].MoveFiles(FileTypes.AllFiles, 0.25, new MoveOptions(Distributions.Even) { MaximumFillRatio = 0.7 });

            Assert.Equal(new ulong[] { 300, 700, 700 }, Unprotected(drives));
            Assert.Equal(200UL, result.BytesMoved);
            Assert.Equal(250UL, result.BytesRequestedToMove);
        }

        [Fact]
        public void EmptyMovesProtectedDataOnceUnprotectedRunsOut()
        {
            // Drive 0 must drop to 0.2 of 1000, which means 300 of its 500 pooled bytes go. Its
            // 100 unprotected bytes leave first and then 200 protected bytes. All of them land on
            // drive 1, while drive 2, already holding 900 protected bytes, keeps its figures.
            var drives = HostDrive.Pool(HostDrive.Drive(100, 400, 500), HostDrive.Drive(0, 0, 500), HostDrive.Drive(0, 900, 100));

            drives[0].MoveFiles(FileTypes.AllFiles, 0.2);

            Assert.Equal(new ulong[] { 0, 100, 0 }, Unprotected(drives));
            Assert.Equal(new ulong[] { 200, 200, 900 }, drives.Select(d => d.ProtectedPooledFiles));
        }

        [Fact]
        public void TwoDrivePoolNeverMovesProtectedData()
        {
            var drives = HostDrive.Pool(HostDrive.Drive(200, 200, 600), HostDrive.Drive(400, 200, 400));

            // Drive 0 fills from 400 to 800 pooled bytes by taking all 400 of drive 1's
            // unprotected bytes.
            drives[0].MoveFiles(FileTypes.AllFiles, 0.8);
            Assert.Equal(new ulong[] { 600, 0 }, Unprotected(drives));

            // With only two drives, both protected moves are expected to move 0 bytes and still
            // report a move ratio of 1.0.
            MoveResultInfo fill = drives[1].MoveFiles(FileTypes.ProtectedFiles, 1.0);
            MoveResultInfo empty = drives[0].MoveFiles(FileTypes.ProtectedFiles, 0.0);
            Assert.Equal(new[] { 0UL, 0UL }, new[] { fill.BytesMoved, empty.BytesMoved });
            Assert.Equal(new[] { 1.0, 1.0 }, new[] { fill.MoveRatio, empty.MoveRatio });
            Assert.Equal(new ulong[] { 600, 0 }, Unprotected(drives));
            Assert.Equal(new ulong[] { 200, 200 }, drives.Select(d => d.ProtectedPooledFiles));
        }

        [Fact]
        public void SpecificDriveIsTheOnlySourceOrTargetAndMustBeGiven()
        {
            var drives = HostDrive.Pool(HostDrive.Drive(200, 0, 800), HostDrive.Drive(500, 0, 500), HostDrive.Drive(400, 0, 600));

            // With drive 2 as the only source, drive 0's fill to 400 takes all 200 bytes from
            // drive 2 (400 → 200), and drive 1 is untouched.
            drives[0].MoveFiles(FileTypes.AllFiles, 0.4, new MoveOptions(drives[2]));
            Assert.Equal(new ulong[] { 400, 500, 200 }, Unprotected(drives));

            // Here drive 2 is the only target. Drive 1 drops from 500 to 0.25 × 1000 = 250, and
            // drive 2 rises from 200 to 450.
            drives[1].MoveFiles(FileTypes.AllFiles, 0.25, new MoveOptions(drives[2]));
            Assert.Equal(new ulong[] { 400, 250, 450 }, Unprotected(drives));

            // Specific is only usable through the constructor that names the drive; naming the
            // distribution alone throws.
            Assert.Throws<ArgumentException>(() => new MoveOptions(Distributions.Specific));
        }

        [Fact]
        public void ExcludedDrivesNeitherGiveNorTake()
        {
            var drives = HostDrive.Pool(HostDrive.Drive(200, 0, 800), HostDrive.Drive(600, 0, 400), HostDrive.Drive(400, 0, 600));
            // One options object, with drive 1 excluded, serves both moves below.
            var moveOptions = new MoveOptions(Distributions.Even) { ExcludeStorageUnits = new[] { drives[1] } };

            drives[0].MoveFiles(FileTypes.AllFiles, 0.4, moveOptions);
            drives[2].MoveFiles(FileTypes.AllFiles, 0.1, moveOptions);

            // Drive 0 filled to 400 by taking 200 bytes from drive 2 (400 → 200). Drive 2 then
            // emptied to 100 by sending its 100 bytes back to drive 0 (→ 500). Drive 1 stayed at
            // 600 throughout.
            Assert.Equal(new ulong[] { 500, 600, 100 }, Unprotected(drives));
        }

        [Fact]
        public void FillTakesBackProposedSurplusesFirstUnlessForcedEven()
        {
            foreach (Distributions distribution in new[] { Distributions.Even, Distributions.ForcedEven })
            {
                var drives = HostDrive.Pool(HostDrive.Drive(800, 0, 200), HostDrive.Drive(200, 0, 800), HostDrive.Drive(500, 0, 500));
                // Drive 1 first receives drive 0's 300-byte surplus (200 → 500).
                drives[0].MoveFiles(FileTypes.AllFiles, 0.5, new MoveOptions(Distributions.First));

                drives[2].MoveFiles(FileTypes.AllFiles, 0.75, new MoveOptions(distribution));

                // To fill drive 2 from 500 to 750, Even takes the 250 bytes back from drive 1 (500
                // → 250), while ForcedEven leaves drive 1 at 500.
                Assert.Equal(distribution == Distributions.Even ? 250UL : 500UL, drives[1].UnprotectedPooledFiles);
                Assert.Equal(750UL, drives[2].UnprotectedPooledFiles);
            }
        }

        [Fact]
        public void MoveNowStaysSetOnceAMoveAsksForIt()
        {
            var drives = HostDrive.Pool(HostDrive.Drive(800, 0, 200), HostDrive.Drive(200, 0, 800), HostDrive.Drive(200, 0, 800));

            drives[0].MoveFiles(FileTypes.AllFiles, 0.6, new MoveOptions(Distributions.Even) { MoveNow = true });
            // A later move without MoveNow does not clear the flag. Drive 1, which only received
            // data, is not flagged.
            drives[0].MoveFiles(FileTypes.AllFiles, 0.5);

            Assert.True(drives[0].MoveNow);
            Assert.False(drives[1].MoveNow);
        }

        [Fact]
        public void SoftLimitCapsTheOtherDrivesWhereHardLimitStopsOnlyItsOwn()
        {
            var soft = HostDrive.Pool(HostDrive.Drive(0, 0, 1000), HostDrive.Drive(0, 0, 1000));
            soft[1].SetLimit(BalanceStateInfo.LimitTypes.NoUnprotectedFiles,
                new BalanceStateInfo.LimitOptions { LimitType = BalanceStateInfo.LimitOptions.LimitTypes.SoftLimit, SoftLimitRatio = 0.5 });
            soft[0].SetLimit(BalanceStateInfo.LimitTypes.NoPooledFiles);

            // The NoPooledFiles limit sets both of drive 0's limits to 0. Drive 1's soft
            // NoUnprotectedFiles limit gives it limits of 0 and 0.9.
            Assert.Equal(new[] { 0.0, 0.0 }, new[] { soft[0].UnprotectedLimit, soft[0].ProtectedLimit });
            Assert.Equal(new[] { 0.0, 0.9 }, new[] { soft[1].UnprotectedLimit, soft[1].ProtectedLimit });

            var hard = HostDrive.Pool(HostDrive.Drive(0, 0, 1000), HostDrive.Drive(0, 0, 1000));
            hard[0].SetLimit(BalanceStateInfo.LimitTypes.NoProtectedFiles,
                new BalanceStateInfo.LimitOptions { LimitType = BalanceStateInfo.LimitOptions.LimitTypes.HardLimit });

            // A hard NoProtectedFiles limit sets only the limited drive's protected limit to 0 and
            // leaves the other drive at 1.0 on both.
            Assert.Equal(new[] { 1.0, 0.0 }, new[] { hard[0].UnprotectedLimit, hard[0].ProtectedLimit });
            Assert.Equal(new[] { 1.0, 1.0 }, new[] { hard[1].UnprotectedLimit, hard[1].ProtectedLimit });
        }

        [Fact]
        public void MoveFilesEvensTheDrivesPartsUnlessToldNotTo()
        {
            var drives = HostDrive.Pool(new HostDrive(HostDrive.Part(400, 0, 600, 1000), HostDrive.Part(0, 0, 1000, 1000)), HostDrive.Drive(0, 0, 1000));

            // Drive 0 already holds 0.2 × 2000 = 400 bytes, so nothing moves between drives. With
            // equalizing off, its parts stay at 400 and 0.
            drives[0].MoveFiles(FileTypes.AllFiles, 0.2, new MoveOptions(Distributions.Even) { EqualizePoolParts = BalanceStateInfo.EqualizeTypes.None });
            Assert.Equal(new ulong[] { 400, 0 }, drives[0].PoolParts.Select(pp => pp.UnprotectedPooledFiles));

            // The same move with default options evens the drive's parts to 200 and 200.
            drives[0].MoveFiles(FileTypes.AllFiles, 0.2);
            Assert.Equal(new ulong[] { 200, 200 }, drives[0].PoolParts.Select(pp => pp.UnprotectedPooledFiles));
        }

        [Fact]
        public void EqualizeEvensProtectedBytesAndSkipsZeroSizeParts()
        {
            var drive = new HostDrive(HostDrive.Part(0, 0, 0, 0), HostDrive.Part(0, 400, 600, 1000), HostDrive.Part(0, 0, 1000, 1000));

            drive.EqualizePoolParts();

            // The zero-size part keeps 0 bytes, and the 400 protected bytes split 200 and 200 over
            // the two 1000-byte parts.
            Assert.Equal(new ulong[] { 0, 200, 200 }, drive.PoolParts.Select(pp => pp.ProtectedPooledFiles));
        }
    }
}
