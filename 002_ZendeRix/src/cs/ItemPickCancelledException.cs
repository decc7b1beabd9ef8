using System;

namespace ZendeRix.cs
{
    /// <summary>
    /// Thrown when an item pick is cancelled.
    /// </summary>
    public sealed class ItemPickCancelledException : OperationCanceledException
    {
        /// <summary>
        /// Derives from OperationCanceledException, so general cancellation handlers also catch it.
        /// </summary>
        public ItemPickCancelledException() : base() { }
    }
}
