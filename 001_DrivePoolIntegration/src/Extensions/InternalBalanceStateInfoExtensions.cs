/*
 * Splits a requested byte count across several storage units and turns it into individual per-pair
 * move calls. The work goes through two private MoveFiles helpers: one drains many sources into
 * one target, the other pushes one source into many targets. Public wrappers pick which size
 * figure is read from a state and which BalanceStateInfo move method is invoked. Each wrapper
 * returns the sum of what those move calls report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DrivePool.Integration.Info.Balancing;

namespace DrivePool.Integration.Extensions
{
    internal static class InternalBalanceStateInfoExtensions
    {
        public static ulong MoveProtected(this IEnumerable<BalanceStateInfo> sourceBalanceStates, BalanceStateInfo targetBalanceState, ulong bytes, BalanceStateInfo.MoveOptions moveOptions)
        {
            return MoveFiles(sourceBalanceStates, targetBalanceState, bytes, moveOptions, (s) => s.ProtectedPooledFiles, (source, target, bsBytes) => source.MoveProtected(target, bsBytes));
        }

        public static ulong MoveProposedProtected(this IEnumerable<BalanceStateInfo> sourceBalanceStates, BalanceStateInfo targetBalanceState, ulong bytes, BalanceStateInfo.MoveOptions moveOptions)
        {
            // The proposed delta can be negative. It is clamped to zero first, because
            // Convert.ToUInt64 throws on negative values.
            return MoveFiles(sourceBalanceStates, targetBalanceState, bytes, moveOptions, (s) => Convert.ToUInt64(Math.Max(s.ProposedProtectedPooledFilesDelta, 0)), (source, target, bsBytes) => source.MoveProposedProtected(target, bsBytes));
        }

        public static ulong MoveUnprotected(this IEnumerable<BalanceStateInfo> sourceBalanceStates, BalanceStateInfo targetBalanceState, ulong bytes, BalanceStateInfo.MoveOptions moveOptions)
        {
            return MoveFiles(sourceBalanceStates, targetBalanceState, bytes, moveOptions, (s) => s.UnprotectedPooledFiles, (source, target, bsBytes) => source.MoveUnprotected(target, bsBytes));
        }

        public static ulong MoveProposedUnprotected(this IEnumerable<BalanceStateInfo> sourceBalanceStates, BalanceStateInfo targetBalanceState, ulong bytes, BalanceStateInfo.MoveOptions moveOptions)
        {
            return MoveFiles(sourceBalanceStates, targetBalanceState, bytes, moveOptions, (s) => Convert.ToUInt64(Math.Max(s.ProposedUnprotectedPooledFilesDelta, 0)), (source, target, bsBytes) => source.MoveProposedUnprotected(target, bsBytes));
        }

        /// <summary>
        /// Many-to-one case. The amount requested from each source is capped so that the total
        /// never exceeds the smaller of the request, the sources' existing bytes and the target's
        /// FreeSpace.
        /// </summary>
        private static ulong MoveFiles(this IEnumerable<BalanceStateInfo> sourceBalanceStates, BalanceStateInfo targetBalanceState, ulong bytes, BalanceStateInfo.MoveOptions moveOptions, Func<BalanceStateInfo, ulong> getSourceExistingSize, Func<BalanceStateInfo, BalanceStateInfo, ulong, ulong> move)
        {
            // With the Specific distribution, only SpecificStorageUnit is used, and only if it is
            // among the sources. Otherwise nothing is moved and the result is 0.
            if (moveOptions.MoveDistribution == BalanceStateInfo.MoveOptions.MoveDistributions.Specific)
            {
                if (moveOptions.SpecificStorageUnit != null && sourceBalanceStates.Contains(moveOptions.SpecificStorageUnit))
                {
                    sourceBalanceStates = new[] { moveOptions.SpecificStorageUnit };
                }
                else
                {
                    sourceBalanceStates = Enumerable.Empty<BalanceStateInfo>();
                }
            }
            // Uses the checked ulong Sum, so an overflowing total throws OverflowException. A zero
            // total returns early, which also avoids dividing by zero below.
            var totalSourceExistingSize = sourceBalanceStates.Sum((bs) => getSourceExistingSize(bs));
            if (totalSourceExistingSize == 0)
                return 0;

            var bytesToMove = Math.Min(totalSourceExistingSize, bytes);
            if (bytesToMove > targetBalanceState.FreeSpace) bytesToMove = targetBalanceState.FreeSpace;
            
            // Example: sources holding 100 and 300 bytes, a request of 200 and target space of
            // 1000. That gives bytesToMove 200 and ratio 0.5.
            var ratio = (decimal)bytesToMove / (decimal)totalSourceExistingSize;

            ulong totalMoved = 0;
            // Sources are drained in order of least FreeSpace first.
            foreach (var sourceBalanceState in sourceBalanceStates.OrderBy((s) => s.FreeSpace))
            {
                ulong bytesFromSource;
                // Even takes the same share from each source, so the example asks 50 and 150. Any
                // other distribution takes each source's full amount until bytesToMove runs out.
                if (moveOptions.MoveDistribution == BalanceStateInfo.MoveOptions.MoveDistributions.Even)
                    bytesFromSource = (ulong) Math.Round((getSourceExistingSize(sourceBalanceState) * ratio));
                else
                    bytesFromSource = getSourceExistingSize(sourceBalanceState);
                
                // Math.Round can push a share above what remains. The cap stops the running total
                // from ever exceeding bytesToMove.
                if (bytesFromSource > bytesToMove)
                {
                    bytesFromSource = bytesToMove;
                    bytesToMove = 0;
                }
                else
                {
                    bytesToMove = checked(bytesToMove - bytesFromSource);
                }
                // Zero-byte moves are skipped, so no call is made for a source with nothing to
                // give.
                if (bytesFromSource == 0) continue;
                totalMoved = checked(totalMoved + move(sourceBalanceState, targetBalanceState, bytesFromSource));
            }
            return totalMoved;
        }


        public static ulong MoveProtected(this BalanceStateInfo sourceBalanceState, IEnumerable<BalanceStateInfo> targetBalanceStates, ulong bytes, BalanceStateInfo.MoveOptions moveOptions)
        {
            return MoveFiles(sourceBalanceState, targetBalanceStates, bytes, moveOptions, (s) => s.ProtectedPooledFiles, (source, target, bsBytes) => source.MoveProtected(target, bsBytes));
        }

        public static ulong MoveUnprotected(this BalanceStateInfo sourceBalanceState, IEnumerable<BalanceStateInfo> targetBalanceStates, ulong bytes, BalanceStateInfo.MoveOptions moveOptions)
        {
            return MoveFiles(sourceBalanceState, targetBalanceStates, bytes, moveOptions, (s) => s.UnprotectedPooledFiles, (source, target, bsBytes) => source.MoveUnprotected(target, bsBytes));
        }

        /// <summary>
        /// One-to-many case. Target capacity is GetFreeSpaceOfLimitedTotalSize at MaximumFillRatio,
        /// and the same Specific narrowing applies to the targets.
        /// </summary>
        private static ulong MoveFiles(this BalanceStateInfo sourceBalanceState, IEnumerable<BalanceStateInfo> targetBalanceStates, ulong bytes, BalanceStateInfo.MoveOptions moveOptions, Func<BalanceStateInfo, ulong> getSourceExistingSize, Func<BalanceStateInfo, BalanceStateInfo, ulong, ulong> move)
        {
            if (moveOptions.MoveDistribution == BalanceStateInfo.MoveOptions.MoveDistributions.Specific)
            {
                if (moveOptions.SpecificStorageUnit != null && targetBalanceStates.Contains(moveOptions.SpecificStorageUnit))
                {
                    targetBalanceStates = new[] { moveOptions.SpecificStorageUnit };
                }
                else
                {
                    targetBalanceStates = Enumerable.Empty<BalanceStateInfo>();
                }
            }
            // Returns 0 when the source has nothing to move. A zero total capacity also returns 0
            // before the division.
            if (getSourceExistingSize(sourceBalanceState) == 0)
                return 0;
            var existingSourceSize = Math.Min(getSourceExistingSize(sourceBalanceState), bytes);
            var remainingTargetSpace = targetBalanceStates.Sum((bs) => bs.GetFreeSpaceOfLimitedTotalSize(moveOptions.MaximumFillRatio));
            if (remainingTargetSpace == 0)
                return 0;
            if (existingSourceSize > remainingTargetSpace)
                existingSourceSize = remainingTargetSpace;
            // Example: capacities 600 and 200 and a request of 400 give ratio 0.5, so Even sends
            // 300 and 100.
            var ratio = (decimal) existingSourceSize/(decimal)remainingTargetSpace;

            ulong totalMoved = 0;

            // Targets are filled in order of most raw FreeSpace first, not by their limited
            // capacity.
            foreach (var targetBalanceState in targetBalanceStates.OrderByDescending((s) => s.FreeSpace))
            {
                ulong bytesToTarget;
                if (moveOptions.MoveDistribution == BalanceStateInfo.MoveOptions.MoveDistributions.Even)
                    bytesToTarget = (ulong)Math.Round((targetBalanceState.GetFreeSpaceOfLimitedTotalSize(moveOptions.MaximumFillRatio) * ratio));
                else
                    bytesToTarget = targetBalanceState.GetFreeSpaceOfLimitedTotalSize(moveOptions.MaximumFillRatio);
                if (bytesToTarget > existingSourceSize)
                {
                    bytesToTarget = existingSourceSize;
                    existingSourceSize = 0;
                }
                else
                {
                    existingSourceSize = checked(existingSourceSize - bytesToTarget);
                }
                if (bytesToTarget == 0) continue;
                totalMoved = checked(totalMoved + move(sourceBalanceState, targetBalanceState, bytesToTarget));
            }
            return totalMoved;
        }

    }
}
