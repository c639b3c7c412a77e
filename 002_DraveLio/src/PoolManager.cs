/*
 * Provides one process-wide task scheduler whose work runs on two below-normal-priority background
 * threads fed from a single blocking queue. Work queued to LowPriorityScheduler waits its turn in
 * that queue. At most two items run at once, and none runs inline on the thread that queued it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace DraveLio
{
    /// <summary>
    /// 后台任务线程池：批量设置、批量删除等耗时数据库任务在低优先级线程上运行，不抢界面线程的 CPU
    /// </summary>
    public sealed class PoolManager
    {
        /// <summary>
        /// Lazy creates the single instance on first access, and its default mode lets only one
        /// thread run the constructor.
        /// </summary>
        private static readonly Lazy<PoolManager> _instance = new Lazy<PoolManager>(() => new PoolManager());

        public static PoolManager Instance
        {
            get { return _instance.Value; }
        }

        /// <summary>
        /// 低优先级调度器（BelowNormal 线程，最多 2 个并发）
        /// </summary>
        public TaskScheduler LowPriorityScheduler { get; private set; }

        private PoolManager()
        {
            LowPriorityScheduler = new PriorityScheduler(ThreadPriority.BelowNormal, 2);
        }

        /// <summary>
        /// 固定数量的后台线程从同一个队列取任务执行
        /// </summary>
        private sealed class PriorityScheduler : TaskScheduler
        {
            private readonly BlockingCollection<Task> _tasks = new BlockingCollection<Task>();
            private readonly int _threads;

            public PriorityScheduler(ThreadPriority priority, int threads)
            {
                _threads = threads;
                for (int i = 0; i < threads; i++)
                {
                    // Each worker blocks in GetConsumingEnumerable while the queue is empty.
                    // Nothing here completes the queue, so the loop runs for the life of the
                    // process.
                    Thread t = new Thread(() =>
                    {
                        foreach (Task task in _tasks.GetConsumingEnumerable())
                            TryExecuteTask(task);
                    });
                    // Background threads don't keep the process alive at exit.
                    t.IsBackground = true;
                    t.Priority = priority;
                    t.Name = "DraveLio.LowPriority#" + i;
                    t.Start();
                }
            }

            public override int MaximumConcurrencyLevel
            {
                get { return _threads; }
            }

            protected override void QueueTask(Task task)
            {
                _tasks.Add(task);
            }

            // 不在调用线程上内联执行，保证任务总在低优先级线程上跑
            protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued)
            {
                return false;
            }

            protected override IEnumerable<Task> GetScheduledTasks()
            {
                return _tasks.ToArray();
            }
        }
    }
}
