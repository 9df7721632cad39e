using System;

namespace OpcDaBridge
{
    /// <summary>
    /// Tunables shared by every command.
    /// </summary>
    public sealed class BridgeOptions
    {
        /// <summary>
        /// Maximum length of a single OPC item ID we will accept. The OPC
        /// DA spec caps these at 512 UTF-16 chars but real-world tags
        /// rarely exceed 250. We allow double the typical limit for
        /// large guided names.
        /// </summary>
        public const int MaxItemIdLength = 1024;

        /// <summary>
        /// Maximum number of items in a single read batch. AddItems accepts
        /// arbitrarily many in principle, but very large batches stall the
        /// COM marshal and produce confusing timeouts. Cap it.
        /// </summary>
        public const int MaxReadBatch = 500;

        /// <summary>
        /// Maximum number of items in a single write batch. Same reasoning
        /// as <see cref="MaxReadBatch"/>, with a smaller cap because
        /// commissioning writes are rare and should be small.
        /// </summary>
        public const int MaxWriteBatch = 256;

        /// <summary>
        /// Default group scan rate in milliseconds. Bridges are sync-mode
        /// poll-on-demand: this rate does not matter for `read`/`write`.
        /// </summary>
        public const int DefaultUpdateRateMs = 200;

        /// <summary>
        /// Per-call timeout for synchronous OPC DA calls. We don't have a
        /// cancellation token plumbed in (sync mode), so we rely on this
        /// as the effective timeout.
        /// </summary>
        public TimeSpan Timeout { get; init; } = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Timeout for the long-running <c>browse</c> command. Bigger than
        /// the regular per-call timeout because Kepware/Matrikon servers
        /// can take many seconds to enumerate a deep hierarchy.
        /// </summary>
        public TimeSpan BrowseTimeout { get; init; } = TimeSpan.FromSeconds(30);

        /// <summary>
        /// How long the bridge waits before attempting reconnection after a
        /// group enters the OPC_DS_DEAD / failed state.
        /// </summary>
        public TimeSpan DeadReconnectAfter { get; init; } = TimeSpan.FromSeconds(5);
    }
}
