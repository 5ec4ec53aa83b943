/*
 * A small awaitable task type for async methods that run on one thread with no scheduler. An async
 * method declared to return ETTask or ETTask<T> gets one of the builders here, whose Start runs
 * the method at once on the caller's stack until its first await on an unfinished task. That await
 * registers the state machine's MoveNext as a continuation, and a later SetResult or SetException
 * runs it inline. MultiTask awaits a collected set of tasks one after another.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace ETModel
{
    /// <summary>
    /// What ETTask and ETTask&lt;T&gt; share: completion, an error, and the continuation to run.
    /// </summary>
    public abstract class ETTaskCompletion : ICriticalNotifyCompletion
    {
        private Action m_Continuation;
        /// <summary>
        /// Set before completion so that GetResult in a resumed awaiter throws it.
        /// </summary>
        protected Exception m_Exception;

        public bool IsCompleted { get; private set; }

        public void SetException(Exception exception)
        {
            m_Exception = exception;
            Complete();
        }

        protected void Complete()
        {
            // IsCompleted is set before the continuation runs, so any code inside it that awaits
            // this task continues at once instead of registering.
            IsCompleted = true;
            Action continuation = m_Continuation;
            // The delegate is cleared before it is invoked, so a second Complete does not run it
            // again.
            m_Continuation = null;
            continuation?.Invoke();
        }

        protected void ThrowIfFailed()
        {
            if (m_Exception != null)
            {
                throw m_Exception;
            }
        }

        public void OnCompleted(Action continuation)
        {
            if (IsCompleted)
            {
                // A task that has already finished runs the continuation inline on the caller's
                // stack.
                continuation();
                return;
            }
            // Delegates combine, so every awaiter resumes, in the order they registered.
            m_Continuation += continuation;
        }

        public void UnsafeOnCompleted(Action continuation) => OnCompleted(continuation);
    }

    /// <summary>
    /// An awaitable that is its own awaiter; all of it runs on the logic thread.
    /// </summary>
    [AsyncMethodBuilder(typeof(ETAsyncTaskMethodBuilder))]
    public class ETTask : ETTaskCompletion
    {
        public static ETTask CompletedTask
        {
            get
            {
                // Each read creates a new, already finished task.
                ETTask task = new ETTask();
                task.SetResult();
                return task;
            }
        }

        /// <summary>
        /// The task is its own awaiter, so await reads IsCompleted, OnCompleted and GetResult
        /// directly from it.
        /// </summary>
        public ETTask GetAwaiter() => this;

        public void GetResult() => ThrowIfFailed();

        public void SetResult() => Complete();

        /// <summary>
        /// Runs the task without awaiting it; an error it ends with is logged.
        /// </summary>
        public void Coroutine()
        {
            OnCompleted(() =>
            {
                if (m_Exception != null)
                {
                    // The error is only logged and never rethrown. If the task has already failed,
                    // the log entry is written at once inside OnCompleted.
                    Log.Error(m_Exception);
                }
            });
        }
    }

    [AsyncMethodBuilder(typeof(ETAsyncTaskMethodBuilder<>))]
    public class ETTask<T> : ETTaskCompletion
    {
        private T m_Result;

        public ETTask<T> GetAwaiter() => this;

        public T GetResult()
        {
            ThrowIfFailed();
            // A failed task throws before the result is read, so a failure never hands the caller
            // default(T).
            return m_Result;
        }

        public void SetResult(T result)
        {
            m_Result = result;
            Complete();
        }
    }

    public struct ETAsyncTaskMethodBuilder
    {
        /// <summary>
        /// Each call makes a fresh task, and the async method returns that task to its caller.
        /// </summary>
        public static ETAsyncTaskMethodBuilder Create() => new ETAsyncTaskMethodBuilder { Task = new ETTask() };

        public ETTask Task { get; private set; }

        public void SetException(Exception exception) => Task.SetException(exception);

        public void SetResult() => Task.SetResult();

        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine
        {
            // When the awaited task completes, it resumes the state machine through MoveNext.
            awaiter.OnCompleted(stateMachine.MoveNext);
        }

        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine
        {
            awaiter.UnsafeOnCompleted(stateMachine.MoveNext);
        }

        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine
        {
            // The method body starts synchronously here instead of being queued.
            stateMachine.MoveNext();
        }

        public void SetStateMachine(IAsyncStateMachine stateMachine)
        {
        }
    }

    public struct ETAsyncTaskMethodBuilder<T>
    {
        public static ETAsyncTaskMethodBuilder<T> Create() => new ETAsyncTaskMethodBuilder<T> { Task = new ETTask<T>() };

        public ETTask<T> Task { get; private set; }

        public void SetException(Exception exception) => Task.SetException(exception);

        public void SetResult(T result) => Task.SetResult(result);

        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine
        {
            awaiter.OnCompleted(stateMachine.MoveNext);
        }

        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine
        {
            awaiter.UnsafeOnCompleted(stateMachine.MoveNext);
        }

        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine
        {
            stateMachine.MoveNext();
        }

        public void SetStateMachine(IAsyncStateMachine stateMachine)
        {
        }
    }

    /// <summary>
    /// Collects tasks and awaits them all.
    /// </summary>
    public class MultiTask : IDisposable
    {
        private readonly List<ETTask> m_Tasks = new List<ETTask>();

        public static MultiTask Create() => new MultiTask();

        public void Add(ETTask task) => m_Tasks.Add(task);

        public async ETTask Run()
        {
            // Tasks are awaited in the order they were added. The first failed task throws from
            // its await, and the tasks after it are not awaited.
            foreach (ETTask task in m_Tasks)
            {
                await task;
            }
        }

        /// <summary>
        /// Only clears the list; tasks that are already running carry on.
        /// </summary>
        public void Dispose() => m_Tasks.Clear();
    }
}
