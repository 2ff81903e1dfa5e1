/*
 * Provides two list utilities: a shuffle that returns a new list in random order, and 1-based
 * paging that returns one slice of a list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyneVik
{
    public class ListHelper
    {

        /// <summary>
        /// 列表随机排序
        /// </summary>
        /// <param name="inputList"></param>
        /// <returns></returns>
        public static List<T> GetRandomList<T>(List<T> inputList)
        {
            #region 列表随机排序
            // The shuffle works on a copy, so the caller's list is untouched; a null input throws
            // from the List constructor.
            List<T> remaining = new List<T>(inputList);
            List<T> randomList = new List<T>();
            Random rd = new Random(Guid.NewGuid().GetHashCode());

            while (remaining.Count > 0)
            {
                // Taking a random index from the remaining items and removing it picks each
                // element exactly once. RemoveAt shifts the later items, so each pick costs O(n).
                int index = rd.Next(remaining.Count);//索引是有规律的,取到随机数之后并未改变其他索引范围 ~不会有相同数
                T selectItem = remaining[index];
                remaining.RemoveAt(index);
                randomList.Add(selectItem);
            }
            return randomList;
            #endregion
        }

        /// <summary>
        /// 分页
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="list"></param>
        /// <param name="pageIndex">页索引</param>
        /// <param name="pageSize">每页数</param>
        /// <returns></returns>
        public static List<T> ToPageList<T>(List<T> list, int pageIndex, int pageSize)
        {
            // Pages are 1-based. For example, 23 items with pageSize 10 give 3 pages: page 3
            // returns items 21 to 23, and page 4 returns an empty list. A pageSize of 0 throws
            // DivideByZeroException from the decimal division.
            int totalPage = (int)Math.Ceiling(Convert.ToDecimal(list.Count) / pageSize);
            if (totalPage >= (pageIndex))
            {
                // A pageIndex of 0 or below gives Skip a negative count, which LINQ treats as 0,
                // so the first page is returned.
                return list.Skip((pageIndex - 1) * pageSize).Take(pageSize).ToList();
            }
            else
            {
                return new List<T>();
            }
        }
    }
}
