/*
 * Holds one page of query results together with its paging numbers. Each setter silently ignores
 * out-of-range input, so the object always has a non-null data list, a positive page number and
 * page size, and a non-negative total. The page count, indexer and Count are derived from these
 * fields and are excluded from data-contract serialization.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Common.Service.Pager
{
    /// <summary>
    /// 分页数据
    /// </summary>
    /// <typeparam name="T">T</typeparam>
    public class Page<T> : IPage<T>
    {
        /// <summary>
        /// Starts as an empty list, so Count and the indexer work on a fresh or Empty page.
        /// </summary>
        private IReadOnlyList<T> _data = [];

        /// <summary>
        /// Defaults to page 1 and size 10 until a caller sets a positive value.
        /// </summary>
        private int _pageNumber = 1;

        private int _pageSize = 10;

        /// <summary>
        /// Stays 0 until set. With the default size of 10, the page count is (0 + 9) / 10 = 0.
        /// </summary>
        private int _totalCount;

        /// <summary>
        /// 记录集合
        /// </summary>
        public IReadOnlyList<T> Data
        {
            get => _data;
            set
            {
                // A null assignment is dropped and the previous list is kept, rather than leaving
                // Data null.
                if (value != null)
                {
                    _data = value;
                }
            }
        }

        /// <summary>
        /// 页码
        /// </summary>
        public int PageNumber
        {
            get => _pageNumber;
            set
            {
                // Zero or negative page numbers are ignored, so the page stays 1-based.
                if (value > 0)
                {
                    _pageNumber = value;
                }
            }
        }

        /// <summary>
        /// 页大小
        /// </summary>
        public int PageSize
        {
            get => _pageSize;
            set
            {
                // Only positive sizes are accepted, so the ceiling division in PageCount never
                // divides by zero. For example, 25 records with size 10 give (25 + 9) / 10 = 3
                // pages.
                if (value > 0)
                {
                    _pageSize = value;
                }
            }
        }

        /// <summary>
        /// 总条数
        /// </summary>
        public int TotalCount
        {
            get => _totalCount;
            set
            {
                // Negative totals are ignored, while 0 is accepted for an empty result.
                if (value >= 0)
                {
                    _totalCount = value;
                }
            }
        }

        /// <summary>
        /// 总页数
        /// </summary>
        [IgnoreDataMember]
        public int PageCount => (_totalCount + _pageSize - 1) / _pageSize;

        /// <summary>
        /// 索引器
        /// </summary>
        [IgnoreDataMember]
        public T this[int index] => Data[index];

        /// <summary>
        /// 返回集合的元素总数
        /// </summary>
        [IgnoreDataMember]
        public int Count => Data.Count;

        /// <summary>
        /// 空数据
        /// </summary>
        public static readonly IPage<T> Empty = new Page<T>();
    }
}
