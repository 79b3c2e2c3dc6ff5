/*
 * Reports progress as a fraction between a start and an end value, split into equal segments that
 * each Tick completes. DivideNextSegments creates a child covering a span of this instance's
 * segments, with its own segment count. The child shares the same IProgress sink and cancellation
 * token, so nested work reports on one overall scale. Each Tick checks cancellation after
 * reporting.
 */
using System;

namespace LorraRex.Core.Support
{
    public class Progress
    {
        private int progressTickRange;
        private int progressTicks;
        private double progressStart;
        private double progressEnd;
        private IProgress<double> progress;
        private System.Threading.CancellationToken? cancellationToken;

        public Progress(IProgress<double> progress, double start = 0, int segments = 1, System.Threading.CancellationToken? cancellationToken = null)
        {
            this.progressTickRange = segments;
            this.progressTicks = 0;
            this.progressStart = start;
            this.progressEnd = 1;
            this.progress = progress;
            this.cancellationToken = cancellationToken;
        }

        public Progress DivideCurrentSegment(int segments)
        {
            return DivideNextSegments(1, segments);
        }

        public Progress DivideNextSegments(int take, int newSegmentCount)
        {
            // The span must fit within the segments not yet ticked.
            if (progressTicks + take > (progressTickRange))
                throw new ArgumentOutOfRangeException("take");
            // Example: start 0, end 1, 4 segments, 1 tick done. DivideNextSegments(2, 5) gives a
            // child from 0.25 to 0.75 in five steps of 0.1.
            return new Progress(this.progress, GetHeadway(progressTicks), newSegmentCount, this.cancellationToken)
            {
                progressEnd = GetHeadway(progressTicks + take)
            };
        }

        public void Tick()
        {
            progressTicks++;
            // Clamped, so extra ticks keep reporting the end value.
            progressTicks = (progressTicks < progressTickRange) ? progressTicks : progressTickRange;
            progress.Report(GetHeadway(progressTicks));
            if (cancellationToken != null)
                cancellationToken.Value.ThrowIfCancellationRequested();
        }
        private double GetHeadway(int tickCount)
        {
            return progressStart + tickCount * (progressEnd - progressStart) / (this.progressTickRange);
        }
    }
}
