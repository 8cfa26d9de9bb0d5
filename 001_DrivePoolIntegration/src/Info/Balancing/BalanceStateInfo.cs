/*
 * Models a balancing unit made of one or more pool parts that share a disk id, and plans data
 * movement between such units by adjusting signed proposed deltas for protected and unprotected
 * pooled data. Every size figure is a sum over the parts, and assigning a unit-level delta spreads
 * the change across the parts. MoveFiles measures how full the unit is for a chosen file type,
 * fills it from or empties it into the other units in BalanceStates, and then evens out usage
 * among its own parts. SetLimit lowers per-unit limit ratios, and MoveResultInfo reports how much
 * of a requested move could be planned. BalanceStates must be assigned before MoveFiles reaches a
 * fill or empty step and before a soft SetLimit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DrivePool.Integration.Extensions;

namespace DrivePool.Integration.Info.Balancing
{
    /// <summary>
    /// Outcome of one MoveFiles request: MoveRatio is BytesMoved divided by BytesRequestedToMove,
    /// and a request that needed no move is reported as ratio 1.0 with both byte counts 0. The
    /// constructor is internal, so instances are only built inside this assembly.
    /// </summary>
    public class MoveResultInfo
    {
        public double MoveRatio { get; private set; }
        public ulong BytesMoved { get; private set; }
        public ulong BytesRequestedToMove { get; private set; }

        internal MoveResultInfo(double moveRatio, ulong bytesMoved, ulong bytesRequestedToMove)
        {
            MoveRatio = moveRatio;
            BytesMoved = bytesMoved;
            BytesRequestedToMove = bytesRequestedToMove;
        }
    }

    /// <summary>
    /// A balancing unit: the pool parts of one disk id treated as one. Every size property is
    /// recomputed from PoolParts on each read, so it follows the parts' values at that moment
    /// rather than a snapshot.
    /// </summary>
    public class BalanceStateInfo
    {
        public enum MoveTypes
        {
            FillToRatio,
            EmptyToRatio
        }

        /// <summary>
        /// Selects which pooled data MoveFiles measures against TotalSize and which moves it plans;
        /// AllFiles plans unprotected data first and protected data only for the remainder.
        /// </summary>
        public enum FileTypes
        {
            AllFiles,
            ProtectedFiles,
            UnprotectedFiles
        }

        /// <summary>
        /// Passed to SetLimit: NoPooledFiles limits both kinds of pooled data, and each of the
        /// other two values limits only the named kind.
        /// </summary>
        public enum LimitTypes
        {
            NoPooledFiles,
            NoProtectedFiles,
            NoUnprotectedFiles
        }

        /// <summary>
        /// ByPercent makes EqualizePoolParts plan moves that bring each part toward the unit's
        /// used-to-total ratio; None makes it return without changes.
        /// </summary>
        public enum EqualizeTypes
        {
            None, ByPercent
        }

        /// <summary>
        /// Settings for one MoveFiles call. MoveFiles itself reads ExcludeStorageUnits, MoveNow,
        /// EqualizePoolParts and MoveDistribution, where ForcedEven skips the proposed-delta step
        /// when filling; the whole object is also handed to the extension move calls.
        /// </summary>
        public class MoveOptions
        {
            public enum MoveDistributions
            {
                Even, ForcedEven, First, Specific
            }

            public MoveDistributions MoveDistribution { get; set; }
            public BalanceStateInfo SpecificStorageUnit { get; set; }
            public IEnumerable<BalanceStateInfo> ExcludeStorageUnits { get; set; }
            /// <summary>
            /// MaximumFillRatio and SpecificStorageUnit are not read in this class; they reach the
            /// move logic only through the options object passed to the extension calls.
            /// </summary>
            public double MaximumFillRatio { get; set; }
            public EqualizeTypes EqualizePoolParts { get; set; }
            public bool MoveNow { get; set; }

            /// <summary>
            /// Builds options for any distribution except Specific, which needs a target unit and
            /// is only reachable through the other constructor; passing Specific here throws
            /// ArgumentException.
            /// </summary>
            public MoveOptions(MoveDistributions moveDistribution)
            {
                if (moveDistribution == MoveDistributions.Specific)
                    throw new ArgumentException("Pass in a BalanceStateInfo to use the Specific move distribution.");

                MoveDistribution = moveDistribution;
                // Both constructors set the same defaults, a maximum fill ratio of 0.9 and
                // per-percent equalizing; ExcludeStorageUnits stays null until MoveFiles replaces
                // it with an empty array.
                MaximumFillRatio = 0.9;
                EqualizePoolParts = EqualizeTypes.ByPercent;
            }

            /// <summary>
            /// Selects the Specific distribution for the given unit, which is stored as passed,
            /// null included.
            /// </summary>
            public MoveOptions(BalanceStateInfo specificStorageUnit)
            {
                MoveDistribution = MoveDistributions.Specific;
                SpecificStorageUnit = specificStorageUnit;
                MaximumFillRatio = 0.9;
                EqualizePoolParts = EqualizeTypes.ByPercent;
            }
        }

        /// <summary>
        /// Settings for SetLimit. A hard limit only zeroes the limit of the unit SetLimit is called
        /// on; a soft limit also caps every other unit in BalanceStates at SoftLimitRatio.
        /// </summary>
        public class LimitOptions
        {
            public enum LimitTypes
            {
                SoftLimit, HardLimit
            }

            public LimitTypes LimitType { get; set; }
            public double SoftLimitRatio { get; set; }
        }

        /// <summary>
        /// All units that take part in balancing. It may contain this unit: every use filters this
        /// out by reference, while the fewer-than-three check counts the whole sequence.
        /// FillToRatio, EmptyToRatio and a soft limit enumerate it, so it has to be assigned before
        /// they run.
        /// </summary>
        protected internal IEnumerable<BalanceStateInfo> BalanceStates { get; set; }

        /// <summary>
        /// Fixed array of this unit's parts; each part carries its own proposed deltas, which the
        /// unit-level delta setters and EqualizePoolParts adjust.
        /// </summary>
        public IEnumerable<PoolPartInfo> PoolParts { get; private set; }

        /// <summary>
        /// TotalSize is the denominator of every fill ratio in MoveFiles, FillToRatio and
        /// EmptyToRatio; at 0 those double divisions yield NaN or infinity instead of throwing.
        /// </summary>
        public ulong TotalSize { get { return PoolParts.Sum(pp => pp.TotalSize); } }
        public ulong UnprotectedPooledFiles { get { return PoolParts.Sum(pp => pp.UnprotectedPooledFiles); } }
        public ulong ProtectedPooledFiles { get { return PoolParts.Sum(pp => pp.ProtectedPooledFiles); } }
        public ulong PooledFiles { get { return PoolParts.Sum(pp => pp.PooledFiles); } }
        public ulong UnpooledOtherFiles { get { return PoolParts.Sum(pp => pp.UnpooledOtherFiles); } }

        public ulong FreeSpace { get { return PoolParts.Sum(pp => pp.FreeSpace); } }
        
        /// <summary>
        /// Returns the free space left after reserving the top (1 - limit) share of TotalSize, so a
        /// unit filled past the limit reports none. Example: TotalSize 1000 and limit 0.9 reserve
        /// 100 bytes; free 250 gives 150, free 80 gives 0.
        /// </summary>
        internal ulong GetFreeSpaceOfLimitedTotalSize(double limit)
        {
            ulong free = PoolParts.Sum(pp => pp.FreeSpace);
            // A limit of exactly 1 reserves nothing, so the free space is returned without the
            // floating-point round trip.
            if (limit == 1)
                return free;

            // The reserve is TotalSize minus the truncated limited share, so rounding of the
            // product can shift it by a byte; the comparison below returns 0 instead of letting
            // free - limitedSize wrap around below zero.
            ulong limitedSize = TotalSize - (ulong)(TotalSize * limit);
            if (free > limitedSize)
                return free - limitedSize;
            else
                return 0;
        }
        public ulong UsedSpace { get { return PoolParts.Sum(pp => pp.UsedSpace); } }

        public ulong PoolSize { get { return PoolParts.Sum(pp => pp.PoolSize); } }

        /// <summary>
        /// Both limit ratios start at 1.0 and change only in LimitProtected and LimitUnprotected,
        /// which can only lower them: 0 for the unit being limited, at most SoftLimitRatio for the
        /// others.
        /// </summary>
        private double _unprotectedLimit = 1.0;
        public double UnprotectedLimit { get { return _unprotectedLimit; } }

        private double _protectedLimit = 1.0;
        public double ProtectedLimit { get { return _protectedLimit; } }

        /// <summary>
        /// Sticky flag: MoveFiles ORs each request's MoveNow into it when a fill or empty step is
        /// attempted, and nothing in this class clears it.
        /// </summary>
        private bool _moveNow = false;
        public bool MoveNow { get { return _moveNow; } }

        /// <summary>
        /// Identity strings built from the parts in array order: Uid joins part Uids with commas,
        /// Name joins part names with a comma and a space.
        /// </summary>
        public string Uid { get { return string.Join(",", PoolParts.Select(pp => pp.Uid.ToString())); } }
        public string Name { get { return string.Join(", ", PoolParts.Select(pp => pp.Name)); } }

        public int DiskId { get; private set; }

        public BalanceStateInfo(IEnumerable<PoolPartInfo> poolParts, int diskId)
        {
            // ToArray materializes the given sequence once, so later sums and loops walk a fixed
            // set of parts instead of re-running a deferred query. The array holds the same part
            // objects the caller passed, so delta changes made here are visible through the
            // caller's references too.
            PoolParts = poolParts.ToArray();
            DiskId = diskId;
        }

        /// <summary>
        /// Reading sums the parts' proposed protected deltas. Assigning a new total spreads only
        /// the difference over the parts: an increase in proportion to each part's free space, a
        /// decrease in proportion to each part's protected pooled data. Each share is truncated to
        /// whole bytes and clamped per part, so the sum read back can differ from the assigned
        /// value.
        /// </summary>
        protected internal long ProposedProtectedPooledFilesDelta
        {
            get { return PoolParts.Sum(pp => pp.ProposedProtectedPooledFilesDelta); }
            set
            {
                // Only the change from the current sum is distributed, so assigning the same value
                // again does nothing, and callers can use += and -= as relative moves.
                long delta = value - ProposedProtectedPooledFilesDelta;
                if (delta > 0)
                {
                    decimal segmentRatio;
                    // With no free space the ratio is 0 and no part gains anything.
                    if (FreeSpace != 0)
                        segmentRatio = (decimal)delta / (decimal)FreeSpace;
                    else
                        segmentRatio = 0.0M;

                    // The cap keeps one assignment from adding more than a part's free space.
                    // Example: parts with 100 and 300 bytes free and an increase of 200 give ratio
                    // 0.5, so they gain 50 and 150; an increase of 600 is capped at ratio 1 and
                    // adds only 400.
                    if (segmentRatio > 1.0M)
                        segmentRatio = 1.0M;

                    foreach (PoolPartInfo pp in PoolParts)
                    {
                        long moveSegment = (long)(pp.FreeSpace * segmentRatio);
                        pp.ProposedProtectedPooledFilesDelta += moveSegment;

                        // Keeps each part's original protected data plus its delta at or below the
                        // part's TotalSize.
                        if ((long)pp.OriginalProtectedPooledFiles + pp.ProposedProtectedPooledFilesDelta > (long)pp.TotalSize)
                            pp.ProposedProtectedPooledFilesDelta = (long)pp.TotalSize - (long)pp.OriginalProtectedPooledFiles;
                    }
                }
                else if (delta < 0)
                {
                    decimal segmentRatio;
                    // A decrease is shared by how much protected data each part holds; with none
                    // the ratio is 0 and nothing is removed. Example: parts holding 300 and 100
                    // bytes and a decrease of 200 give ratio 0.5, removing 150 and 50.
                    if (ProtectedPooledFiles != 0)
                        segmentRatio = (decimal)(-delta) / (decimal)ProtectedPooledFiles;
                    else
                        segmentRatio = 0.0M;

                    if (segmentRatio > 1.0M)
                        segmentRatio = 1.0M;

                    foreach (PoolPartInfo pp in PoolParts)
                    {
                        long moveSegment = (long)(pp.ProtectedPooledFiles * segmentRatio);
                        pp.ProposedProtectedPooledFilesDelta -= moveSegment;

                        // Keeps each part's original protected data plus its delta from going
                        // below zero.
                        if ((long)pp.OriginalProtectedPooledFiles + pp.ProposedProtectedPooledFilesDelta < 0)
                            pp.ProposedProtectedPooledFilesDelta = - (long)pp.OriginalProtectedPooledFiles;
                    }
                }
            }
        }

        /// <summary>
        /// Same distribution rules as ProposedProtectedPooledFilesDelta, applied to unprotected
        /// data: increases follow each part's free space, decreases follow each part's unprotected
        /// pooled data, with the same ratio cap and the same per-part clamps against TotalSize and
        /// zero.
        /// </summary>
        protected internal long ProposedUnprotectedPooledFilesDelta
        {
            get { return PoolParts.Sum(pp => pp.ProposedUnprotectedPooledFilesDelta); }
            set
            {
                long delta = value - ProposedUnprotectedPooledFilesDelta;
                if (delta > 0)
                {
                    decimal segmentRatio;
                    if (FreeSpace != 0)
                        segmentRatio =(decimal)delta / (decimal)FreeSpace;
                    else
                        segmentRatio = 0.0M;

                    if (segmentRatio > 1.0M)
                        segmentRatio = 1.0M;

                    foreach (PoolPartInfo pp in PoolParts)
                    {
                        long moveSegment = (long)(pp.FreeSpace * segmentRatio);
                        pp.ProposedUnprotectedPooledFilesDelta += moveSegment;

                        if ((long)pp.OriginalUnprotectedPooledFiles + pp.ProposedUnprotectedPooledFilesDelta > (long)pp.TotalSize)
                            pp.ProposedUnprotectedPooledFilesDelta = (long)pp.TotalSize - (long)pp.OriginalUnprotectedPooledFiles;
                    }
                }
                else if (delta < 0)
                {
                    decimal segmentRatio;
                    if (UnprotectedPooledFiles != 0)
                        segmentRatio = (decimal)(-delta) / (decimal)UnprotectedPooledFiles;
                    else
                        segmentRatio = 0.0M;

                    if (segmentRatio > 1.0M)
                        segmentRatio = 1.0M;

                    foreach (PoolPartInfo pp in PoolParts)
                    {
                        long moveSegment = (long)(pp.UnprotectedPooledFiles * segmentRatio);
                        pp.ProposedUnprotectedPooledFilesDelta -= moveSegment;

                        if ((long)pp.OriginalUnprotectedPooledFiles + pp.ProposedUnprotectedPooledFilesDelta < 0)
                            pp.ProposedUnprotectedPooledFilesDelta = -(long)pp.OriginalUnprotectedPooledFiles;
                    }
                }
            }
        }

        /// <summary>
        /// Plans moves so the chosen kind of pooled data fills this unit to driveFillRatio of
        /// TotalSize: below that it pulls data from the other units, above it pushes data out to
        /// them. After the fill or empty step returns or throws, the finally block equalizes usage
        /// among this unit's own parts.
        /// </summary>
        public MoveResultInfo MoveFiles(FileTypes fileTypes, double driveFillRatio, MoveOptions moveOptions = null)
        {
            // A null options argument means an even distribution with the constructor defaults.
            if (moveOptions == null)
                moveOptions = new MoveOptions(MoveOptions.MoveDistributions.Even);

            // The empty array is written back into the caller's options object, so
            // ExcludeStorageUnits stays set after the call.
            if (moveOptions.ExcludeStorageUnits == null)
                moveOptions.ExcludeStorageUnits = new BalanceStateInfo[0];

            // Clamped into [0, 1]; for example 1.3 becomes 1.0 and -0.2 becomes 0.0.
            if (driveFillRatio > 1.0)
                driveFillRatio = 1.0;
            else if (driveFillRatio < 0)
                driveFillRatio = 0.0;

            double driveRatio;
            // Current fill of the selected kind as a fraction of TotalSize; FillToRatio and
            // EmptyToRatio compute it again from the same properties.
            switch (fileTypes)
            {
                case FileTypes.AllFiles:
                    driveRatio = (double)PooledFiles / (double)TotalSize;
                    break;
                case FileTypes.ProtectedFiles:
                    driveRatio = (double)ProtectedPooledFiles / (double)TotalSize;
                    break;
                case FileTypes.UnprotectedFiles:
                    driveRatio = (double)UnprotectedPooledFiles / (double)TotalSize;
                    break;
                default:
                    throw new ArgumentException("Unknown file type", "fileTypes");
            }

            try
            {
                // When TotalSize and the measured data are both 0 the ratio is NaN, both
                // comparisons are false, and the call reports nothing to move.
                if (driveRatio < driveFillRatio)
                {
                    // MoveNow is recorded only when a fill or empty step is attempted, not when
                    // the unit already sits at the target.
                    _moveNow |= moveOptions.MoveNow;
                    return FillToRatio(fileTypes, driveFillRatio, moveOptions);
                }
                else if (driveRatio > driveFillRatio)
                {
                    _moveNow |= moveOptions.MoveNow;
                    return EmptyToRatio(fileTypes, driveFillRatio, moveOptions);
                }
                else
                    return new MoveResultInfo(1.0, 0, 0);
            }
            finally
            {
                // Uses the options' equalize type; with None or fewer than two parts nothing
                // changes.
                EqualizePoolParts(moveOptions.EqualizePoolParts);
            }
        }

        /// <summary>
        /// Pulls data of the selected kind into this unit from the other units. For each kind it
        /// calls the MoveProposed extension on those units, unless ForcedEven is set, and then the
        /// plain Move extension for any remainder, each time with this unit as target and only the
        /// bytes still missing.
        /// </summary>
        private MoveResultInfo FillToRatio(FileTypes fileTypes, double driveFillRatio, MoveOptions moveOptions)
        {
            double driveRatio;
            switch (fileTypes)
            {
                case FileTypes.AllFiles:
                    driveRatio = (double)PooledFiles / (double)TotalSize;
                    break;
                case FileTypes.ProtectedFiles:
                    driveRatio = (double)ProtectedPooledFiles / (double)TotalSize;
                    break;
                case FileTypes.UnprotectedFiles:
                    driveRatio = (double)UnprotectedPooledFiles / (double)TotalSize;
                    break;
                default:
                    throw new ArgumentException("Unknown file type", "fileTypes");
            }
            // Bytes needed to reach the target fill. Example: TotalSize 1000, current ratio 0.3
            // and fill ratio 0.5 give 200; a result of 0 or less after truncation means nothing to
            // do.
            long moveTarget = (long)(TotalSize * (driveFillRatio - driveRatio));
            if (moveTarget <= 0)
                return new MoveResultInfo(1.0, 0, 0);

            // The target computed above is kept even when an AllFiles request is narrowed to
            // unprotected data, so MoveRatio then tells how much of the full target unprotected
            // data alone covered.
            if ((fileTypes == FileTypes.AllFiles || fileTypes == FileTypes.ProtectedFiles) && BalanceStates.Count() < 3)
            {
                if (fileTypes == FileTypes.AllFiles)
                    fileTypes = FileTypes.UnprotectedFiles;
                else
                    return new MoveResultInfo(1.0, 0, 0);
            }

            long moved = 0;
            // Sources are every other unit not listed in ExcludeStorageUnits. Except uses the
            // default equality of BalanceStateInfo and also drops duplicates, and the query is
            // deferred, so each call below enumerates BalanceStates afresh.
            IEnumerable<BalanceStateInfo> balanceStates = BalanceStates.Where(bs => bs != this).Except(moveOptions.ExcludeStorageUnits);

            if (fileTypes == FileTypes.AllFiles || fileTypes == FileTypes.UnprotectedFiles)
            {
                if (moveOptions.MoveDistribution != MoveOptions.MoveDistributions.ForcedEven)
                {
                    moved += (long)balanceStates.MoveProposedUnprotected(this, (ulong)(moveTarget - moved), moveOptions);
                    // Clamping moved to moveTarget keeps the remaining amount non-negative, so the
                    // next (ulong) cast cannot wrap, and caps MoveRatio at 1.0.
                    if (moved >= moveTarget)
                        moved = moveTarget;
                }

                if (moved < moveTarget)
                {
                    // Runs only for the bytes the first step left; with ForcedEven it is the only
                    // call for this kind.
                    moved += (long)balanceStates.MoveUnprotected(this, (ulong)(moveTarget - moved), moveOptions);
                    if (moved >= moveTarget)
                        moved = moveTarget;
                }
            }

            // Protected data is requested only after the unprotected steps and only for the
            // remainder, so with AllFiles it covers what unprotected moves could not.
            if (fileTypes == FileTypes.AllFiles || fileTypes == FileTypes.ProtectedFiles)
            {
                if (moveOptions.MoveDistribution != MoveOptions.MoveDistributions.ForcedEven)
                {
                    moved += (long)balanceStates.MoveProposedProtected(this, (ulong)(moveTarget - moved), moveOptions);
                    if (moved >= moveTarget)
                        moved = moveTarget;
                }

                if (moved < moveTarget)
                {
                    moved += (long)balanceStates.MoveProtected(this, (ulong)(moveTarget - moved), moveOptions);
                    if (moved >= moveTarget)
                        moved = moveTarget;
                }
            }

            // moveTarget is positive here because of the early returns above, so the division is
            // never by zero; for example 150 bytes found toward a 200-byte target gives 0.75.
            return new MoveResultInfo((double)moved / (double)moveTarget, (ulong)moved, (ulong)moveTarget);
        }

        /// <summary>
        /// Pushes this unit's data of the selected kind to the other units until its fill drops to
        /// driveFillRatio. Unlike FillToRatio it has no proposed-delta step and no ForcedEven
        /// distinction; unprotected data goes first, then protected data for any remainder.
        /// </summary>
        private MoveResultInfo EmptyToRatio(FileTypes fileTypes, double driveFillRatio, MoveOptions moveOptions)
        {
            double driveRatio;
            switch (fileTypes)
            {
                case FileTypes.AllFiles:
                    driveRatio = (double)PooledFiles / (double)TotalSize;
                    break;
                case FileTypes.ProtectedFiles:
                    driveRatio = (double)ProtectedPooledFiles / (double)TotalSize;
                    break;
                case FileTypes.UnprotectedFiles:
                    driveRatio = (double)UnprotectedPooledFiles / (double)TotalSize;
                    break;
                default:
                    throw new ArgumentException("Unknown file type", "fileTypes");
            }
            // Example: TotalSize 1000, current ratio 0.7 and fill ratio 0.5 give 200 bytes to move
            // out.
            long moveTarget = (long)(TotalSize * (driveRatio - driveFillRatio));
            if (moveTarget <= 0)
                return new MoveResultInfo(1.0, 0, 0);

            // As when filling, with fewer than three states protected data is never moved: an
            // AllFiles request becomes unprotected only, and a ProtectedFiles request moves nothing.
            if ((fileTypes == FileTypes.AllFiles || fileTypes == FileTypes.ProtectedFiles) && BalanceStates.Count() < 3)
            {
                if (fileTypes == FileTypes.AllFiles)
                    fileTypes = FileTypes.UnprotectedFiles;
                else
                    return new MoveResultInfo(1.0, 0, 0);
            }

            long moved = 0;
            IEnumerable<BalanceStateInfo> balanceStates = BalanceStates.Where(bs => bs != this).Except(moveOptions.ExcludeStorageUnits);

            if (fileTypes == FileTypes.AllFiles || fileTypes == FileTypes.UnprotectedFiles)
            {
                if (moved < moveTarget)
                {
                    // Called on this unit with the other units as destinations, the reverse of the
                    // fill direction.
                    moved += (long)this.MoveUnprotected(balanceStates, (ulong)(moveTarget - moved), moveOptions);
                    if (moved >= moveTarget)
                        moved = moveTarget;
                }
            }

            if (fileTypes == FileTypes.AllFiles || fileTypes == FileTypes.ProtectedFiles)
            {
                if (moved < moveTarget)
                {
                    moved += (long)this.MoveProtected(balanceStates, (ulong)(moveTarget - moved), moveOptions);
                    if (moved >= moveTarget)
                        moved = moveTarget;
                }
            }

            return new MoveResultInfo((double)moved / (double)moveTarget, (ulong)moved, (ulong)moveTarget);
        }

        /// <summary>
        /// Transfers up to bytes of this unit's positive proposed protected delta to the target,
        /// limited by the target's free space. Example: a delta of 500, a request of 300 and 200
        /// bytes free on the target move 200. Both sides change through the delta setters, so each
        /// amount is spread over that unit's parts; returns the amount, or 0 when the delta is not
        /// positive.
        /// </summary>
        internal ulong MoveProposedProtected(BalanceStateInfo targetBalanceState, ulong bytes)
        {
            if (ProposedProtectedPooledFilesDelta <= 0) return 0;

            ulong moveAmount = Math.Min((ulong)ProposedProtectedPooledFilesDelta, bytes);
            if (moveAmount > targetBalanceState.FreeSpace)
                moveAmount = targetBalanceState.FreeSpace;

            ProposedProtectedPooledFilesDelta -= (long)moveAmount;
            targetBalanceState.ProposedProtectedPooledFilesDelta += (long)moveAmount;

            return moveAmount;
        }

        /// <summary>
        /// Unprotected counterpart of MoveProposedProtected, with the same limits and return value.
        /// </summary>
        internal ulong MoveProposedUnprotected(BalanceStateInfo targetBalanceState, ulong bytes)
        {
            if (ProposedUnprotectedPooledFilesDelta <= 0) return 0;

            ulong moveAmount = Math.Min((ulong)ProposedUnprotectedPooledFilesDelta, bytes);
            if (moveAmount > targetBalanceState.FreeSpace)
                moveAmount = targetBalanceState.FreeSpace;

            ProposedUnprotectedPooledFilesDelta -= (long)moveAmount;
            targetBalanceState.ProposedUnprotectedPooledFilesDelta += (long)moveAmount;

            return moveAmount;
        }

        /// <summary>
        /// Like MoveProposedProtected, but the amount is bounded by the protected pooled data this
        /// unit holds rather than by its proposed delta; the change is still recorded only as
        /// proposed deltas on both units.
        /// </summary>
        internal ulong MoveProtected(BalanceStateInfo targetBalanceState, ulong bytes)
        {
            if (ProtectedPooledFiles == 0) return 0;

            ulong moveAmount = Math.Min(ProtectedPooledFiles, bytes);
            if (moveAmount > targetBalanceState.FreeSpace)
                moveAmount = targetBalanceState.FreeSpace;

            ProposedProtectedPooledFilesDelta -= (long)moveAmount;
            targetBalanceState.ProposedProtectedPooledFilesDelta += (long)moveAmount;

            return moveAmount;
        }

        /// <summary>
        /// Unprotected counterpart of MoveProtected, bounded by this unit's unprotected pooled
        /// data.
        /// </summary>
        internal ulong MoveUnprotected(BalanceStateInfo targetBalanceState, ulong bytes)
        {
            if (UnprotectedPooledFiles == 0) return 0;

            ulong moveAmount = Math.Min(UnprotectedPooledFiles, bytes);
            if (moveAmount > targetBalanceState.FreeSpace)
                moveAmount = targetBalanceState.FreeSpace;

            ProposedUnprotectedPooledFilesDelta -= (long)moveAmount;
            targetBalanceState.ProposedUnprotectedPooledFilesDelta += (long)moveAmount;

            return moveAmount;
        }

        /// <summary>
        /// Applies a limit of the given kind to this unit, using a soft limit at 0.9 when no
        /// options are given. NoPooledFiles applies both the unprotected and the protected limit;
        /// each other value applies one.
        /// </summary>
        public void SetLimit(LimitTypes limitType, LimitOptions limitOptions = null)
        {
            if (limitOptions == null)
                limitOptions = new LimitOptions { LimitType = LimitOptions.LimitTypes.SoftLimit, SoftLimitRatio = 0.9 };

            if (limitType == LimitTypes.NoPooledFiles || limitType == LimitTypes.NoUnprotectedFiles)
                LimitUnprotected(limitOptions);

            if (limitType == LimitTypes.NoPooledFiles || limitType == LimitTypes.NoProtectedFiles)
                LimitProtected(limitOptions);
        }

        /// <summary>
        /// Sets this unit's protected limit to 0. For a soft limit each other unit's protected
        /// limit is lowered to SoftLimitRatio if it was higher and never raised, so repeated calls
        /// keep the smallest ratio.
        /// </summary>
        private void LimitProtected(LimitOptions limitOptions)
        {
            _protectedLimit = 0;
            if (limitOptions.LimitType == LimitOptions.LimitTypes.SoftLimit)
            {
                foreach (BalanceStateInfo bs in BalanceStates)
                {
                    if (bs != this)
                        bs._protectedLimit = Math.Min(limitOptions.SoftLimitRatio, bs._protectedLimit);
                }
            }
        }

        /// <summary>
        /// Unprotected counterpart of LimitProtected, with the same rules.
        /// </summary>
        private void LimitUnprotected(LimitOptions limitOptions)
        {
            _unprotectedLimit = 0;
            if (limitOptions.LimitType == LimitOptions.LimitTypes.SoftLimit)
            {
                foreach (BalanceStateInfo bs in BalanceStates)
                {
                    if (bs != this)
                        bs._unprotectedLimit = Math.Min(bs._unprotectedLimit, limitOptions.SoftLimitRatio);
                }
            }
        }

        /// <summary>
        /// Plans moves inside this unit so each part's used share approaches the unit's overall
        /// used share, in two passes over the parts in order, first for unprotected then for
        /// protected data. Each part settles its gap only with the parts after it: one below the
        /// average pulls data from later parts in proportion to their holdings, one above pushes
        /// data to later parts in proportion to their free space. Only proposed deltas change.
        /// </summary>
        public void EqualizePoolParts(EqualizeTypes equalizeType = EqualizeTypes.ByPercent)
        {
            // A single part has nothing to equalize against.
            if (PoolParts.Count() < 2)
                return;

            switch (equalizeType)
            {
                case EqualizeTypes.None:
                    return;
                case EqualizeTypes.ByPercent:
                    {
                        // Target share for every part. Example: two 1000-byte parts with 200 and
                        // 600 used give 0.4.
                        double driveRatio = TotalSize == 0 ? 1 : (double)UsedSpace / (double)TotalSize;
                        int position = 1;
                        foreach (PoolPartInfo pp in PoolParts)
                        {
                            // Zero-size parts are skipped to avoid dividing by zero. position is
                            // still advanced, so a later part's Skip covers only the parts after it.
                            if (pp.TotalSize == 0)
                            {
                                position++;
                                continue;
                            }

                            double ppRatio = (double)pp.UsedSpace / (double)pp.TotalSize;
                            // Signed bytes this part is off the target, positive meaning it should
                            // receive. In the example the first part gives (0.4 - 0.2) * 1000 =
                            // 200 and the second -200.
                            long ppMoveTarget = (long)((driveRatio - ppRatio) * pp.TotalSize);

                            // Only later parts are paired with this one, so each pair is handled
                            // from the earlier part's side and the last part changes only through
                            // earlier ones. Skip is deferred, so each Sum and loop over it walks
                            // the array again.
                            var laterParts = PoolParts.Skip(position);
                            if (ppMoveTarget > 0)
                            {
                                ulong totalUnprotected = laterParts.Sum(ppn => ppn.UnprotectedPooledFiles);
                                if (totalUnprotected != 0)
                                {
                                    // The part gains its target, capped at all later unprotected
                                    // data, and each later part gives up the same fraction of its
                                    // own. Example: 200 needed from one later part holding 400
                                    // gives ratio 0.5, so the first part gains 200 and the later
                                    // part loses 200.
                                    double segmentRatio = (double)ppMoveTarget / (double)totalUnprotected;
                                    segmentRatio = Math.Min(segmentRatio, 1.0);
                                    long segMoveTarget = (long)(totalUnprotected * segmentRatio);

                                    pp.ProposedUnprotectedPooledFilesDelta += segMoveTarget;
                                    foreach (PoolPartInfo ppn in laterParts)
                                    {
                                        segMoveTarget = (long)(ppn.UnprotectedPooledFiles * segmentRatio);
                                        ppn.ProposedUnprotectedPooledFilesDelta -= segMoveTarget;
                                    }
                                }
                            }
                            else if (ppMoveTarget < 0)
                            {
                                // With no later free space nothing moves, as for the last part in
                                // the example.
                                ulong totalFree = laterParts.Sum(ppn => ppn.FreeSpace);
                                if (totalFree != 0)
                                {
                                    // The amount and its rounded total are both capped at the
                                    // part's unprotected data. Example: 300 over target with 100
                                    // unprotected moves 100; later parts with 50 and 150 free give
                                    // ratio 0.5 and gain 25 and 75.
                                    long moveLimit = Math.Min((long)pp.UnprotectedPooledFiles, -ppMoveTarget);
                                    double segmentRatio = (double)moveLimit / (double)totalFree;
                                    segmentRatio = Math.Min(segmentRatio, 1.0);
                                    long segMoveTarget = (long)(totalFree * segmentRatio);
                                    segMoveTarget = Math.Min(segMoveTarget, (long)pp.UnprotectedPooledFiles);

                                    pp.ProposedUnprotectedPooledFilesDelta -= segMoveTarget;
                                    foreach (PoolPartInfo ppn in laterParts)
                                    {
                                        segMoveTarget = (long)(ppn.FreeSpace * segmentRatio);
                                        ppn.ProposedUnprotectedPooledFilesDelta += segMoveTarget;
                                    }
                                }
                            }

                            // Advanced on every path, so Skip(position) always starts just past
                            // the current part.
                            position++;
                        }

                        // Second pass applies the same rules to protected data, reusing driveRatio
                        // from before the first pass and recomputing each part's ratio from its
                        // UsedSpace.
                        position = 1;
                        foreach (PoolPartInfo pp in PoolParts)
                        {
                            if (pp.TotalSize == 0)
                            {
                                position++;
                                continue;
                            }

                            double ppRatio = (double)pp.UsedSpace / (double)pp.TotalSize;
                            long ppMoveTarget = (long)((driveRatio - ppRatio) * pp.TotalSize);

                            var laterParts = PoolParts.Skip(position);
                            if (ppMoveTarget > 0)
                            {
                                ulong totalProtected = laterParts.Sum(ppn => ppn.ProtectedPooledFiles);
                                if (totalProtected != 0)
                                {
                                    double segmentRatio = (double)ppMoveTarget / (double)totalProtected;
                                    segmentRatio = Math.Min(segmentRatio, 1.0);
                                    long segMoveTarget = (long)(totalProtected * segmentRatio);

                                    pp.ProposedProtectedPooledFilesDelta += segMoveTarget;
                                    foreach (PoolPartInfo ppn in laterParts)
                                    {
                                        segMoveTarget = (long)(ppn.ProtectedPooledFiles * segmentRatio);
                                        ppn.ProposedProtectedPooledFilesDelta -= segMoveTarget;
                                    }
                                }
                            }
                            else if (ppMoveTarget < 0)
                            {
                                ulong totalFree = laterParts.Sum(ppn => ppn.FreeSpace);
                                long moveLimit = Math.Min((long)pp.ProtectedPooledFiles, -ppMoveTarget);
                                if (totalFree != 0)
                                {
                                    double segmentRatio = (double)moveLimit / (double)totalFree;
                                    segmentRatio = Math.Min(segmentRatio, 1.0);
                                    long segMoveTarget = (long)(totalFree * segmentRatio);
                                    segMoveTarget = Math.Min(segMoveTarget, (long)pp.ProtectedPooledFiles);

                                    pp.ProposedProtectedPooledFilesDelta -= segMoveTarget;
                                    foreach (PoolPartInfo ppn in laterParts)
                                    {
                                        segMoveTarget = (long)(ppn.FreeSpace * segmentRatio);
                                        ppn.ProposedProtectedPooledFilesDelta += segMoveTarget;
                                    }
                                }
                            }

                            position++;
                        }
                    }
                    break;
            }
        }
    }
}
