/*
 * Models one pool part's space figures: measured originals are kept unchanged, and signed proposed
 * deltas are layered on top to give the current pooled and free totals. Derived sizes chain from
 * these, with UsedSpace feeding UnpooledOtherFiles, which feeds PoolSize.
 */
using System;

namespace DrivePool.Integration.Info
{
    public class PoolPartInfo
    {

        public ulong TotalSize { get; private set; }

        public ulong UnprotectedPooledFiles
        {
            get
            {
                // The signed sum is cast back under checked, so a delta that drives the total
                // below zero throws OverflowException; original 100 with delta -150 gives -50 and
                // throws.
                return checked((ulong)((long)OriginalUnprotectedPooledFiles + ProposedUnprotectedPooledFilesDelta));
            }
        }
        public ulong ProtectedPooledFiles 
        { 
            get
            {
                return checked((ulong)((long)OriginalProtectedPooledFiles + ProposedProtectedPooledFilesDelta));
            }
        }
        public ulong FreeSpace
        {
            get
            {
                // Files added to either category consume free space: free 500 with deltas 100 and
                // 50 yields 350.
                return checked((ulong)((long)OriginalFreeSpace - ProposedProtectedPooledFilesDelta - ProposedUnprotectedPooledFilesDelta));
            }
        }
        public Guid Uid { get; private set; }
        public string Name { get; private set; }
        public DateTime FirstSeen { get; private set; }

        public PoolPartInfo(Guid uid, string name, 
            ulong unprotectedPooledFiles, ulong protectedPooledFiles, ulong freeSpace, ulong totalSize,
            DateTime firstSeen)
        {
            Uid = uid;
            Name = name;
            OriginalUnprotectedPooledFiles = unprotectedPooledFiles;
            OriginalProtectedPooledFiles = protectedPooledFiles;
            OriginalFreeSpace = freeSpace;
            TotalSize = totalSize;
            FirstSeen = firstSeen;
        }

        public ulong PooledFiles { get { return checked(ProtectedPooledFiles + UnprotectedPooledFiles); } }
        /// <summary>
        /// Clamps to zero rather than wrapping when pooled files exceed used space.
        /// </summary>
        public ulong UnpooledOtherFiles { get { return PooledFiles > UsedSpace ? 0 : UsedSpace - PooledFiles; } }
        public ulong UsedSpace { get { return FreeSpace > TotalSize ? 0 : TotalSize - FreeSpace; } }
        public ulong PoolSize { get { return UnpooledOtherFiles > TotalSize ? 0 : TotalSize - UnpooledOtherFiles; } }
        internal ulong OriginalUnprotectedPooledFiles { get; private set; }
        internal ulong OriginalProtectedPooledFiles { get; private set; }
        internal ulong OriginalFreeSpace { get; private set; }

        /// <summary>
        /// Both deltas default to zero, so derived values match the originals until a delta is
        /// assigned.
        /// </summary>
        protected internal long ProposedProtectedPooledFilesDelta { get; set; }
        protected internal long ProposedUnprotectedPooledFilesDelta { get; set; }
    }
}
