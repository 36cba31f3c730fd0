using System;
using System.Reactive.Subjects;

namespace SolbeLor.Tools.Common.Collections;

/// <summary>
/// An observer that hands each value on to its own subscribers (a subject).
/// </summary>
public sealed class ObservableObserver<T> : ISubject<T>, IDisposable
{
    private readonly Subject<T> subject = new();

    public void OnNext(T value) => subject.OnNext(value);

    public void OnError(Exception error) => subject.OnError(error);

    public void OnCompleted() => subject.OnCompleted();

    public IDisposable Subscribe(IObserver<T> observer) => subject.Subscribe(observer);

    public void Dispose() => subject.Dispose();
}
