using Common.Models;

namespace Common.Interfaces
{
    public interface IRequestBuilder
    {
        /// <summary>
        /// append a valuepair to the request
        /// </summary>
        /// <typeparam name="T">the type of value pair</typeparam>
        /// <param name="pair">the value pair to append to the request</param>
        void AddField<T>(ValuePair<T> pair);

        /// <summary>
        /// return the request
        /// </summary>
        /// <returns>request text</returns>
        string GetRequest();

        /// <summary>
        /// clear the request
        /// </summary>
        void ClearRequest();

        /// <summary>
        /// Returns the name used in the request text for a field index.
        /// </summary>
        string GetFieldName(FIELDS fields);

    }
}
