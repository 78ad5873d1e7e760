// Stand-in for UniTask: only the members that this project calls. A UniTask wraps a Task, whose
// continuations return to the main thread through the player's context.
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace Cysharp.Threading.Tasks;

public enum PlayerLoopTiming { Update }

[AsyncMethodBuilder(typeof(UniTaskMethodBuilder))]
public readonly struct UniTask
{
    readonly Task task;
    internal UniTask(Task task) => this.task = task;

    /// <summary>
    /// Wrapping a Task lets one UniTask be awaited more than once here, whereas UniTask itself does
    /// not allow awaiting the same task twice.
    /// </summary>
    public TaskAwaiter GetAwaiter() => (task ?? Task.CompletedTask).GetAwaiter();

    /// <summary>Resumes on the main thread in the next frame.</summary>
    public static UniTask Yield()
    {
        var nextFrame = new TaskCompletionSource();
        Player.Post(nextFrame.SetResult);
        return new UniTask(nextFrame.Task);
    }

    /// <summary>Runs the action on the main thread in the next frame.</summary>
    public static void Post(Action action) => Player.Post(action);
}

public struct UniTaskMethodBuilder
{
    AsyncTaskMethodBuilder inner;

    public static UniTaskMethodBuilder Create() => new() { inner = AsyncTaskMethodBuilder.Create() };
    public UniTask Task => new(inner.Task);
    public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine => inner.Start(ref stateMachine);
    public void SetStateMachine(IAsyncStateMachine stateMachine) => inner.SetStateMachine(stateMachine);
    public void SetResult() => inner.SetResult();
    public void SetException(Exception exception) => inner.SetException(exception);

    public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
        where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine => inner.AwaitOnCompleted(ref awaiter, ref stateMachine);

    public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
        where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine => inner.AwaitUnsafeOnCompleted(ref awaiter, ref stateMachine);
}

public static class Progress
{
    public static IProgress<T> Create<T>(Action<T> handler) => new Handler<T>(handler);

    sealed class Handler<T> : IProgress<T>
    {
        readonly Action<T> handler;
        public Handler(Action<T> handler) => this.handler = handler;
        public void Report(T value) => handler(value);
    }
}

public static class UniTaskExtensions
{
    public static async void Forget(this UniTask task, Action<Exception> exceptionHandler)
    {
        try { await task; }
        catch (Exception exception) { exceptionHandler(exception); }
    }

    /// <summary>Reports progress each frame until the operation is done.</summary>
    public static async UniTask ToUniTask(this AsyncOperation operation, IProgress<float> progress = null,
        PlayerLoopTiming timing = PlayerLoopTiming.Update, CancellationToken cancellationToken = default)
    {
        while (!operation.isDone)
        {
            cancellationToken.ThrowIfCancellationRequested();
            progress?.Report(operation.progress);
            await UniTask.Yield();
        }
    }

    public static TaskAwaiter GetAwaiter(this AsyncOperation operation) => operation.ToUniTask().GetAwaiter();
}
