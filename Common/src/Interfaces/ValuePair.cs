/*
 * A named field value of type T; getType returns the declared T.
 */
using System;

namespace Common.Interfaces
{
    public class ValuePair<T>
    {
        public string Name { get; set; }
        public T Value { get; set; }

        public Type getType()
        {
            return typeof(T);
        }
    };
}
