using Common.Models;

namespace Common.Interfaces
{
    public interface ITaskService
    {
        /// <summary>
        /// Get the first element in the queue of tasks
        /// </summary>
        /// <returns>the first response task in the queue</returns>
        ResponseTask Pop();

        /// <summary>
        /// Insert a task into the queue of tasks
        /// </summary>
        /// <param name="task">the task to be added to the queue</param>
        void Insert(ResponseTask task);

        /// <summary>
        /// check if the queue of tasks is empty
        /// </summary>
        /// <returns>true if the queue is empty</returns>
        bool IsCompleted();

        /// <summary>
        /// get the size of the queue of tasks
        /// </summary>
        /// <returns>the number of tasks in the queue</returns>
        int GetSize();
    }
}
