// Stand-in for the BidirectionalDict package: a one-to-one map, looked up from either side.
using System.Collections;
using System.Collections.Generic;

namespace BidirectionalDict
{
    public class BiDictionary<TFirst, TSecond> : IEnumerable<KeyValuePair<TFirst, TSecond>>
        where TFirst : notnull
        where TSecond : notnull
    {
        private readonly Dictionary<TFirst, TSecond> _forward = new Dictionary<TFirst, TSecond>();
        private readonly Dictionary<TSecond, TFirst> _backward = new Dictionary<TSecond, TFirst>();

        public TSecond this[TFirst first] => _forward[first];

        public TFirst this[TSecond second] => _backward[second];

        /// <summary>
        /// Pairs first with second, dropping any pair either of them was in before.
        /// </summary>
        public void AddOrUpdate(TFirst first, TSecond second)
        {
            if (_forward.TryGetValue(first, out var oldSecond))
                _backward.Remove(oldSecond);
            if (_backward.TryGetValue(second, out var oldFirst))
                _forward.Remove(oldFirst);
            _forward[first] = second;
            _backward[second] = first;
        }

        public IEnumerator<KeyValuePair<TFirst, TSecond>> GetEnumerator() => _forward.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
