/*
 * Sorts an int or uint array in place in ascending order with a recursive Hoare-style quicksort,
 * and applies every swap to a parallel int array of markers so the markers record where each value
 * came from. The array-level overloads check their inputs, pin both arrays and pass first and last
 * element pointers to the pointer routines. The one-argument overloads seed the markers with
 * 0..n-1 and return them as the permutation. For example, {30,10,20} becomes {10,20,30} with
 * markers {1,2,0}.
 */
namespace TorveNix
{
    public class QuickSort
    {
        public QuickSort()
        {
        }

        /// <summary>
        /// Sorts the inclusive range pLower..pUpper. mLower..mUpper must span the same number of
        /// elements, because each marker pointer moves exactly when its value pointer moves, which
        /// keeps a value and its marker at the same offset.
        /// </summary>
        public unsafe void unsafeQuickSort(
            int* pLower,int* pUpper
            , int* mLower, int* mUpper
        )
        {
            if(pLower<pUpper)
            {
                //for Return 
                int* pL0 = pLower; 	int* pU0 = pUpper; 
                int* mL0 = mLower; int* mU0 = mUpper; 
                long mid = (pUpper - pLower);
                // mid is the element count minus one, so the pivot is the middle element, or the
                // left of the two middle ones. With three elements mid is 2 and the pivot is at
                // offset 1.
                int pivotValue = *(pLower + mid / 2);
                while (pLower <= pUpper)
                {
                    // The pU0 and pL0 bounds stop the scans from leaving the range when no element
                    // on the far side stops them at the pivot.
                    while (pLower < pU0 && *pLower < pivotValue)
                    {
                        pLower++; 
                        mLower++;
                    }
                    while (pUpper > pL0 && *pUpper > pivotValue)
                    {
                        pUpper--; 
                        mUpper--;
                    }
                    // The pointers can meet on the same element. The XOR swap runs only when they
                    // differ, since XORing a cell with itself would zero it.
                    if (pLower < pUpper)
                    {
                        *pLower ^= *pUpper; 
                        *pUpper ^= *pLower; 
                        *pLower ^= *pUpper; 

                        *mLower ^= *mUpper; 
                        *mUpper ^= *mLower; 
                        *mLower ^= *mUpper; 
                    }
                    // Stepping both pointers past a swapped pair, or past a shared element equal
                    // to the pivot, guarantees progress, so the outer loop ends once the pointers
                    // cross.
                    if (pLower <= pUpper)
                    {
                        pLower++; 
                        pUpper--; 
                        mLower++;
                        mUpper--;
                    }
                }
                // After crossing, pUpper sits below pLower, so the right part pLower..pU0 and the
                // left part pL0..pUpper are sorted separately. The checks skip any part with one
                // element or fewer.
                if (pLower < pU0) { 	unsafeQuickSort(pLower, pU0, mLower, mU0);	}
                if (pUpper > pL0) {	unsafeQuickSort(pL0, pUpper, mL0, mUpper);	}
            }
        }
        /// <summary>
        /// Same partitioning as unsafeQuickSort, but the values are compared as unsigned while the
        /// markers stay int.
        /// </summary>
        public unsafe void unsafeQuickSort_uint(
            uint* pLower,uint* pUpper
            , int* mLower,int* mUpper
            )
        {
            if(pLower<pUpper)
            {
                //for Return
                uint* pL0 = pLower;
                uint* pU0 = pUpper;
                int* mL0 = mLower; int* mU0 = mUpper; 
                long mid = (pUpper - pLower);
                uint pivotValue = *(pLower + mid / 2) ;
                while (pLower <= pUpper)
                {
                    while (pLower < pU0 && *pLower < pivotValue)
                    {
                        pLower++; 
                        mLower++;
                    }
                    while (pUpper > pL0 && *pUpper > pivotValue)
                    {
                        pUpper--; 
                        mUpper--;
                    }
                    if (pLower < pUpper)
                    {
                        *pLower ^= *pUpper; 
                        *pUpper ^= *pLower; 
                        *pLower ^= *pUpper; 

                        *mLower ^= *mUpper; 
                        *mUpper ^= *mLower; 
                        *mLower ^= *mUpper; 
                    }
                    if (pLower <= pUpper)
                    {
                        pLower++; 
                        pUpper--; 
                        mLower++;
                        mUpper--;
                    }
                }
                if (pLower < pU0) { 	unsafeQuickSort_uint(pLower, pU0, mLower, mU0);	}
                if (pUpper > pL0) {	unsafeQuickSort_uint(pL0, pUpper, mL0, mUpper);	}
            }
        }
        /// <summary>
        /// Returns null for a null or empty array. members is reordered in place, so a caller that
        /// needs the original order must copy it first.
        /// </summary>
        public int[] quickSort(int[] members)
        {
            if (members == null) { return null; }
            int i;
            int[] markers = new int[members.Length];
            for (i = 0; i < markers.Length; i++) { markers[i] = i; }
            bool blnRet = quickSort(members, markers);
            if (blnRet == false) { return null; }
            return markers;
        }
        /// <summary>
        /// Returns false for null arrays, mismatched lengths or empty input. Otherwise marker is
        /// permuted alongside members, so it can carry any per-element payload, not only indices.
        /// </summary>
        public unsafe bool quickSort(int[] members, int[] marker)
        {
            if (members == null || marker == null) { return false; }
            int memLen = members.Length;
            int marLen = marker.Length;
            if (memLen != marLen || memLen < 1) { return false; }

            // fixed pins both arrays so the garbage collector cannot move them while the pointer
            // routine runs. Passing the last-element pointers makes the range inclusive.
            fixed (int* pFm = members, pMarker = marker)
            {
                unsafeQuickSort(
                    pFm, pFm + memLen - 1, pMarker, pMarker + memLen - 1
                );
            }

            return true;
        }
        /// <summary>
        /// Same as quickSort(int[]), but orders by unsigned value.
        /// </summary>
        public int[] quickSort_uint(uint[] members)
        {
            if (members == null) { return null; }
            int i;
            int[] markers = new int[members.Length];
            for (i = 0; i < markers.Length; i++) { markers[i] = i; }
            bool blnRet = quickSort_uint(members, markers);
            if (blnRet == false) { return null; }
            return markers;
        }
        public unsafe bool quickSort_uint(uint[] members,int[] marker)
        {
            if (members == null || marker == null) { return false; }
            int memLen = members.Length;
            int marLen = marker.Length;
            if(memLen!=marLen || memLen < 1){ return false; }

            fixed (int* pMarker = marker)
            {
                fixed (uint* pFm = members)
                {
                    unsafeQuickSort_uint(
                    pFm, pFm + memLen - 1, pMarker, pMarker + memLen - 1
                    );
                }
            }
            return true;
        }
    }
}
