/*
 * Adapts a delegate to IProgress<long>, calling it directly on the reporting thread for each
 * value.
 */
using System;

namespace FENMERIO.TorsaTec
{
    public class ProgressHandler : IProgress<long>
    {
        public Action<long> OnProgress;
        public void Report(long value)
        {
            OnProgress(value);
        }
        public ProgressHandler(Action<long> onProgress) 
        {
            OnProgress = onProgress;
        }
    }
}
