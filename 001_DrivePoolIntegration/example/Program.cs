/*
 * Reads each argument as one drive made of '+'-joined pool parts, each part being four
 * comma-separated byte counts, and builds HostBalanceStateInfo drives from them. Every drive is
 * then given the same array, so each sees the whole pool. AverageFillBalancer runs over that
 * array, and the proposed figures are printed before and after. Exit code 2 means no arguments, 1
 * means a part that could not be read, and 0 means a finished run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DrivePool.Integration.Balancing;
using DrivePool.Integration.Extensions;
using DrivePool.Integration.Info;
using DrivePool.Integration.Info.Balancing;

namespace DrivePool.Integration.Example
{
    /// <summary>
    /// Plays the balancing host: each argument is one drive, given as its pool parts'
    /// unprotected,protected,free,total bytes joined by '+'. The drives are joined into one pool,
    /// balanced by AverageFillBalancer, and printed before and after.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: DrivePool.Integration.Example.exe unprotected,protected,free,total[+part...] ...");
                return 2;
            }

            var drives = new List<HostBalanceStateInfo>();
            foreach (string arg in args)
            {
                var parts = new List<PoolPartInfo>();
                foreach (string part in arg.Split('+'))
                {
                    string[] values = part.Split(',');
                    ulong unprotectedBytes, protectedBytes, freeBytes, totalBytes;
                    // The first bad part ends the whole run: a part with other than four values,
                    // or a value that is not an unsigned 64-bit number such as "1,2,x,4", fails
                    // here.
                    if (values.Length != 4 || !ulong.TryParse(values[0], out unprotectedBytes) || !ulong.TryParse(values[1], out protectedBytes)
                        || !ulong.TryParse(values[2], out freeBytes) || !ulong.TryParse(values[3], out totalBytes))
                    {
                        Console.Error.WriteLine("Cannot read drive '{0}': each part is unprotected,protected,free,total bytes, parts joined by '+'.", arg);
                        return 1;
                    }
                    // Both counts are taken before the part and the drive are added, so they
                    // number from 1: the second part of the first drive is named "drive 1 part 2".
                    string name = string.Format("drive {0} part {1}", drives.Count + 1, parts.Count + 1);
                    parts.Add(new PoolPartInfo(Guid.NewGuid(), name, unprotectedBytes, protectedBytes, freeBytes, totalBytes, DateTime.Now));
                }
                // The disk id is the drive's position counted from 1, the same number its parts'
                // names carry.
                drives.Add(new HostBalanceStateInfo(parts, drives.Count + 1));
            }
            HostBalanceStateInfo[] pool = drives.ToArray();
            // Joining starts only after every drive is built, because each drive receives the
            // finished array, itself included.
            foreach (HostBalanceStateInfo drive in pool)
            {
                drive.JoinPool(pool);
            }

            // The actions object is left without callbacks; Balance below never calls any of them.
            var balancer = new AverageFillBalancer(new BalancerActions());
            Console.WriteLine("Balancer: {0} ({1})", balancer.Name, balancer.Description);
            Console.WriteLine("Defaults: high priority {0}, enabled {1}, above {2}", balancer.Defaults.IsHighPriority, balancer.Defaults.IsEnabled,
                string.Join(", ", balancer.Defaults.InsertAboveBalancers));

            Print("Before", pool);
            balancer.Balance(pool);
            Print("After", pool);
            return 0;
        }

        private static void Print(string heading, IEnumerable<BalanceStateInfo> drives)
        {
            Console.WriteLine("{0}:", heading);
            foreach (BalanceStateInfo drive in drives)
            {
                Console.WriteLine("  {0}: unprotected {1}, protected {2}, free {3}, unprotected limit {4}, protected limit {5}, move now {6}",
                    drive.Name, drive.UnprotectedPooledFiles, drive.ProtectedPooledFiles, drive.FreeSpace, drive.UnprotectedLimit, drive.ProtectedLimit, drive.MoveNow);
            }
        }
    }

    /// <summary>
    /// The host's own drive type: only a subclass may join the drives into one pool.
    /// </summary>
    internal class HostBalanceStateInfo : BalanceStateInfo
    {
        public HostBalanceStateInfo(IEnumerable<PoolPartInfo> poolParts, int diskId) : base(poolParts, diskId) { }

        public void JoinPool(IEnumerable<BalanceStateInfo> pool)
        {
            BalanceStates = pool;
        }
    }

    /// <summary>
    /// Empties every drive that is filled above the pool's average down to that average.
    /// </summary>
    internal class AverageFillBalancer : BalancerBase
    {
        public AverageFillBalancer(BalancerActions balancerActions) : base(balancerActions) { }

        /// <summary>
        /// The Guid is parsed anew on each read, but from the same text, so the id never changes.
        /// </summary>
        public override Guid Id { get { return new Guid("{0E7A5B39-6C1D-4B8E-9F2A-3D4C5B6A7E81}"); } }
        public override string Name { get { return "Average fill"; } }
        public override string Description { get { return "Empties every drive filled above the pool's average down to it."; } }

        protected override DefaultSettings GetDefaultSettings()
        {
            // Only IsEnabled and the insert-above list are set; IsHighPriority keeps its default
            // value, which Main prints.
            return new DefaultSettings { IsEnabled = true, InsertAboveBalancers = new[] { BuiltinIds.DriveFillBalancerId } };
        }

        public override void Balance(IEnumerable<BalanceStateInfo> balanceStates)
        {
            // The pool-wide fill ratio, pooled bytes over total bytes. For two 1000-byte drives
            // holding 800 and 200 pooled bytes it is 1000 / 2000 = 0.5. If the total size is zero,
            // the division gives NaN and no drive passes the filter below.
            double averageFill = (double)balanceStates.Sum(bs => bs.PooledFiles) / (double)balanceStates.Sum(bs => bs.TotalSize);
            var moveOptions = new BalanceStateInfo.MoveOptions(BalanceStateInfo.MoveOptions.MoveDistributions.Even) { MoveNow = true };
            // A drive is moved only if it holds more than its share at the average. In the example
            // 800 > 1000 * 0.5 holds, but 200 > 500 does not.
            foreach (BalanceStateInfo balanceState in balanceStates.Where(bs => bs.PooledFiles > bs.TotalSize * averageFill))
            {
                balanceState.MoveFiles(BalanceStateInfo.FileTypes.AllFiles, averageFill, moveOptions);
            }
        }
    }
}
