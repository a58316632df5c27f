/*
 * Compares sequences element by element and joins items into strings. AreContentsEqual walks two
 * enumerables in step and applies a comparer to each pair. The default comparer,
 * AreReferenceOrValueOrContentsEqual, calls back into AreContentsEqual when both values are
 * enumerable, so nested collections compare by content at every depth.
 */
using System;
using System.Collections.Generic;
using System.Collections;

namespace Pridavex.SB.VSAInterop.Utilities
{
    public static class ListUtilities
    {
        public delegate bool Comparer(object lhs, object rhs);

        public static bool AreContentsEqual(IEnumerable lhs, IEnumerable rhs)
        {
            return AreContentsEqual(lhs, rhs, AreReferenceOrValueOrContentsEqual);
        }

        public static bool AreContentsEqual(IEnumerable lhs, IEnumerable rhs, Comparer comparer)
        {
            if (lhs == null && rhs == null)
            {
                return true;
            }

            if (lhs == null && rhs != null)
            {
                return false;
            }

            if (lhs != null && rhs == null)
            {
                return false;
            }

            // ReSharper disable PossibleNullReferenceException 
            var lhsEnum = lhs.GetEnumerator();
            var rhsEnum = rhs.GetEnumerator();

            var eachResult = true;
            var lhsResult = true;
            var rhsResult = true;
            // The non-short-circuit & advances both enumerators on every pass, so when the loop
            // stops each flag says whether that side ran out; for [1,2] against [1,2,3], the third
            // pass gives lhs false and rhs true, and the result is false.
            while (eachResult && (lhsResult = lhsEnum.MoveNext()) & (rhsResult = rhsEnum.MoveNext()))
            {
                var lhsEachValue = lhsEnum.Current;
                var rhsEachValue = rhsEnum.Current;

                eachResult = comparer.Invoke(lhsEachValue, rhsEachValue);
            }

            var lhsAtEnd = !lhsResult;
            var rhsAtEnd = !rhsResult;

            // The result is equal only when no pair differed and both sequences ended together;
            // two empty sequences give true.
            var atTheEnd = lhsAtEnd && rhsAtEnd;

            if (!eachResult)
            {
                return false;
            }

            return atTheEnd;
            // ReSharper restore PossibleNullReferenceException 
        }

        public static bool AreReferenceOrValueOrContentsEqual(Object lhs, Object rhs)
        {
            var referenceIsEqual = Object.ReferenceEquals(lhs, rhs);
            if (referenceIsEqual)
            {
                return true;
            }

            bool valueIsEqual = Object.Equals(lhs, rhs);
            if (valueIsEqual)
            {
                return true;
            }

            // Reached only after Equals failed, so an int array and a List<int> both holding 1 and
            // 2 still count as equal here.
            var enumerablesAreEqual = (lhs is IEnumerable) && (rhs is IEnumerable) &&
                                      AreContentsEqual(lhs as IEnumerable, rhs as IEnumerable);

            return enumerablesAreEqual;
        }

        public static string Join(string joinWith, params Object[] items)
        {
            // The cast selects the IEnumerable overload; without it the object array would bind
            // back to this params overload and recurse forever.
            return Join(joinWith, (IEnumerable)items);
        }

        public static string Join(string joinWith, IEnumerable list)
        {
            List<String> stringList = new List<string>();
            foreach (var item in list)
            {
            	stringList.Add(item.ToString());
            }
			return String.Join(joinWith, stringList.ToArray());
        }
    }
}
