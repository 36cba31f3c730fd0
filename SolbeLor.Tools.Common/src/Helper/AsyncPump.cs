using Nito.AsyncEx;

namespace SolbeLor.Tools.Common.Helper
{
    /// <summary>
    /// Runs an asynchronous method to its end on the calling thread, with its continuations pumped on that
    /// thread (handed on to Nito.AsyncEx's <see cref="AsyncContext"/>).
    /// </summary>
    public static class AsyncPump
    {
        public static void Run(Func<Task> asyncMethod) => AsyncContext.Run(asyncMethod);

        public static T Run<T>(Func<Task<T>> asyncMethod) => AsyncContext.Run(asyncMethod);
    }
}
