/*
 * Implements the buffer listener contract for TestDevice with lifecycle methods that keep no state
 * and do no work, while Dispose follows the standard pattern of calling the virtual overload and
 * suppressing finalization.
 */
using SolbeLor.BaseCommon;
using SolbeLor.BaseEngine.Engine.Interfaces;
using System.Buffers;
using System.Diagnostics.CodeAnalysis;

namespace SolbeLor.BaseEngine.Testing
{
    internal class TestBufferListener : IBufferListener<TestDevice>
    {
        public void Initialize(IEngine<TestDevice> engine, ActionIn<ReadOnlySequence<byte>> dataProcessor)
        {

        }

        public void Start()
        {

        }

        public void Stop()
        {

        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {

        }
    }
}
