/*
 * Bundles TPL Dataflow option objects so every block built from them shares one cancellation
 * token, and cancelling that token cancels those blocks. The link options propagate completion, so
 * completing the head of a linked pipeline completes each block downstream.
 */
using System.Threading;
using System.Threading.Tasks.Dataflow;

namespace SolbeLor.BaseEngine.Engine;

internal class DataFlowOptions {
    public ExecutionDataflowBlockOptions ExecutionDataflowOptions { get; }
    public GroupingDataflowBlockOptions GroupingDataflowOptions { get; }
    public DataflowBlockOptions DataflowOptions { get; }
    public DataflowLinkOptions DataflowLinkOptions { get; }

    public DataFlowOptions(CancellationToken cancellationToken) {
        ExecutionDataflowOptions = new ExecutionDataflowBlockOptions {
            CancellationToken = cancellationToken,
        };

        GroupingDataflowOptions = new GroupingDataflowBlockOptions {
            CancellationToken = cancellationToken,
        };

        DataflowOptions = new DataflowBlockOptions {
            CancellationToken = cancellationToken,
        };

        DataflowLinkOptions = new DataflowLinkOptions {
            PropagateCompletion = true,
        };
    }
}
