/*
 * Extends the common device contract with engine steps: opening the device for a given engine and
 * creating a listener that hands received byte sequences to a data processor.
 */
using SolbeLor.BaseCommon;
using SolbeLor.BaseCommon.Interfaces;
using System.Buffers;

namespace SolbeLor.BaseEngine.Engine.Interfaces;

internal interface IDevice<in TDevice> : BaseCommon.Interfaces.IDevice where TDevice : class, IDevice<TDevice>
{
    void Open(IEngine<TDevice> engine);

    IBufferListener<TDevice> CreateBufferListener();
}

internal interface IBufferListener<in TDevice> : IStartStopable where  TDevice : class, BaseCommon.Interfaces.IDevice
{
    void Initialize(IEngine<TDevice> engine, ActionIn<ReadOnlySequence<byte>> dataProcessor);
}
