/*
 * Passes response tasks between threads: the UDP receive thread inserts each datagram as a
 * ResponseTask, and a consumer takes them in arrival order, with Pop blocking until one is
 * available. When the window closes, complete turns true and the queue is disposed.
 */
using Common.Interfaces;
using Common.Models;
using Prism.Events;
using System.Collections.Concurrent;
using System.Composition;
using System.Linq;

namespace Common.Services
{


    [Export(typeof(ITaskService))]
    [Shared]
    public class TaskService : BaseService, ITaskService
    {
        private BlockingCollection<ResponseTask> task_queue;
        private bool complete;

        [ImportingConstructor]
        public TaskService()
        {
            task_queue = new BlockingCollection<ResponseTask>();
            eventService.GetEvent<WindowClosed>().Subscribe(Dispose);
        }

        public int GetSize()
        {
            return task_queue.Count();
        }

        public void Insert(ResponseTask task)
        {
            task_queue.Add(task);
        }

        public bool IsCompleted()
        {
            return complete;
        }

        public ResponseTask Pop()
        {
            // Blocks while the queue is empty; once the queue has been disposed, Take throws
            // ObjectDisposedException.
            return task_queue.Take();
        }

        void Dispose()
        {
            complete = true;
            task_queue.Dispose();
        }
    }
}
