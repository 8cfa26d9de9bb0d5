/*
 * Checks the figures derived from a pool part's measured bytes and their sums over a drive, the
 * overflow-checked Sum extension, and CloneWithSerialization on a serializable object graph and on
 * a type not marked serializable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using DrivePool.Integration.Extensions;
using DrivePool.Integration.Info;
using Xunit;

namespace DrivePool.Integration.Tests
{
    public class FiguresTests
    {
        [Serializable]
        private class RatioSettings
        {
            public List<double> Ratios = new List<double> { 0.5 };
        }

        private class UnserializableSettings
        {
        }

        [Fact]
        public void PartAndDriveFiguresFollowFromTheMeasuredBytes()
        {
            var first = new PoolPartInfo(Guid.NewGuid(), "A", 300, 150, 400, 1000, DateTime.Now);
            var overfull = new PoolPartInfo(Guid.NewGuid(), "B", 500, 0, 600, 1000, DateTime.Now);

            // For part A: pooled 300 + 150 = 450, used 1000 − 400 = 600, other 600 − 450 = 150,
            // pool size 1000 − 150 = 850. Part B's used space (400) is below its pooled bytes
            // (500), so its other bytes are 0 rather than negative.
            Assert.Equal(new ulong[] { 450, 600, 150, 850 }, new[] { first.PooledFiles, first.UsedSpace, first.UnpooledOtherFiles, first.PoolSize });
            Assert.Equal(new ulong[] { 0, 1000 }, new[] { overfull.UnpooledOtherFiles, overfull.PoolSize });

            var drive = new HostDrive(first, overfull);
            Assert.Equal(new ulong[] { 2000, 1000, 1000, 950, 150, 1850 },
                new[] { drive.TotalSize, drive.FreeSpace, drive.UsedSpace, drive.PooledFiles, drive.UnpooledOtherFiles, drive.PoolSize });
            // The drive's name joins its part names with ", ", and its Uid joins the part Uids
            // with ",".
            Assert.Equal("A, B", drive.Name);
            Assert.Equal(first.Uid + "," + overfull.Uid, drive.Uid);
        }

        [Fact]
        public void SumThrowsOnOverflowAndGivesZeroWhenEmpty()
        {
            Assert.Equal(0UL, new ulong[0].Sum(v => v));
            Assert.Throws<OverflowException>(() => new[] { ulong.MaxValue, 1UL }.Sum(v => v));
        }

        [Fact]
        public void CloneWithSerializationCopiesTheWholeGraphAndRefusesUnserializable()
        {
            var original = new RatioSettings();

            var copy = original.CloneWithSerialization();

            Assert.NotSame(original.Ratios, copy.Ratios);
            Assert.Equal(original.Ratios, copy.Ratios);
            Assert.Throws<SerializationException>(() => new UnserializableSettings().CloneWithSerialization());
        }
    }
}
