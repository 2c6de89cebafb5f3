/*
 * Extension methods that run a filter, sort and page pipeline over IQueryable<T> and map page
 * results between types. A Page with string-based filters and sorts is first converted by
 * ExpressionHelper<T> into a PageExpression<T>. GetPage then applies its Where lambda and its
 * parallel key and direction lists, and ToPage or ToPageAsync counts the result and fetches one
 * page. A page number or size of zero or below is replaced by page 1 or size 10 before the count
 * and page queries are issued.
 */
using AutoMapper;
using System.Linq.Expressions;
using Common.NETCore.Helpers;
using Common.Service.Pager.Helper;
using Common.Service.Pager.Models;
using Microsoft.EntityFrameworkCore;

namespace Common.Service.Pager
{
    /// <summary>
    /// 分页扩展方法
    /// </summary>
    public static class PageExtension
    {
        /// <summary>
        /// MapPage实体映射
        /// </summary>
        /// <typeparam name="T1">需要转换后的实体类型</typeparam>
        /// <typeparam name="T2">当前实体类型</typeparam>
        /// <param name="mapper">映射工具</param>
        /// <param name="page">当前分页对象</param>
        /// <returns></returns>
        public static IPage<T1> MapPageList<T1, T2>(this IMapper mapper, IPage<T2> page) => new Page<T1>
        {
            Data = mapper.Map<IReadOnlyList<T1>>(page.Data),
            PageNumber = page.PageNumber,
            PageSize = page.PageSize,
            TotalCount = page.TotalCount
        };

        /// <summary>
        /// MapPage实体映射
        /// </summary>
        /// <typeparam name="T1">需要转换后的实体类型</typeparam>
        /// <typeparam name="T2">当前实体类型</typeparam>
        /// <param name="page">当前分页对象</param>
        /// <returns></returns>
        public static PageExpression<T1> MapPageExpression<T1, T2>(this PageExpression<T2> page) => new PageExpression<T1>
        {
            Search = page.Search,
            Where = page.Where.Map<Expression<Func<T1, bool>>>(),
            OrderFields = page.OrderFields.MapList<Expression<Func<T1, object>>>(),
            OrderSequences = page.OrderSequences,
            Number = page.Number,
            Size = page.Size,
            Count = page.Count
        };

        /// <summary>
        /// 获取表达式分页
        /// </summary>
        /// <typeparam name="T">需要查询的实体类型</typeparam>
        /// <param name="page">当前分页对象</param>
        /// <returns></returns>
        public static PageExpression<T> GetPageExpression<T>(this Page page) => new PageExpression<T>
        {
            Search = page.Search,
            Where = ExpressionHelper<T>.ParserWheres(page.Where),
            OrderFields = ExpressionHelper<T>.ParserOrderField(page.Order),
            OrderSequences = ExpressionHelper<T>.ParserOrderSequence(page.Order),
            Number = page.Number,
            Size = page.Size,
            Count = page.Count
        };

        /// <summary>
        /// 查询表达式
        /// </summary>
        /// <typeparam name="T">需要查询的实体类型</typeparam>
        /// <param name="source">当前查询实体</param>
        /// <param name="where">条件表达式</param>
        public static IQueryable<T> GetWhere<T>(this IQueryable<T> source, Expression<Func<T, bool>> where)
            => ExpressionHelper<T>.ParserWheres(source, where);

        /// <summary>
        /// 获取排序表达式
        /// </summary>
        /// <typeparam name="T">需要查询的实体类型</typeparam>
        /// <param name="source">当前查询实体</param>
        /// <param name="orderFields">排序字段</param>
        /// <param name="orderSequences">排序顺序</param>
        public static IQueryable<T> GetOrder<T>(this IQueryable<T> source, IEnumerable<Expression<Func<T, object>>> orderFields, IEnumerable<OrderSequence> orderSequences)
            => ExpressionHelper<T>.ParserOrders(source, orderFields, orderSequences);

        /// <summary>
        /// 获取分页对象
        /// </summary>
        /// <typeparam name="T">需要查询的实体类型</typeparam>
        /// <param name="source">当前查询实体</param>
        /// <param name="page">搜索条件</param>
        public static IQueryable<T> GetPage<T>(this IQueryable<T> source, PageExpression<T> page) => source
            .GetWhere(page.Where)
            .GetOrder(page.OrderFields, page.OrderSequences);

        /// <summary>
        /// 获取分页对象
        /// </summary>
        /// <typeparam name="T">需要查询的实体类型</typeparam>
        /// <param name="source">当前查询实体</param>
        /// <param name="page">搜索条件</param>
        public static IQueryable<T> GetPage<T>(this IQueryable<T> source, Page page) => source
            .GetPage(page.GetPageExpression<T>());

        /// <summary>
        /// 获取分页列表
        /// </summary>
        /// <typeparam name="T">查询实体</typeparam>
        /// <param name="source">当前查询实体</param>
        /// <param name="page">搜索条件</param>
        public static IPage<T> ToPage<T>(this IQueryable<T> source, PageExpression<T> page) => source
            .GetPage(page)
            .ToPage(page.Number, page.Size);

        /// <summary>
        /// 获取分页列表
        /// </summary>
        /// <typeparam name="T">查询实体</typeparam>
        /// <param name="source">当前查询实体</param>
        /// <param name="page">搜索条件</param>
        public static IPage<T> ToPage<T>(this IQueryable<T> source, Page page) => source
            .GetPage(page)
            .ToPage(page.Number, page.Size);

        /// <summary>
        /// 获取分页列表
        /// </summary>
        /// <typeparam name="T">查询实体</typeparam>
        /// <param name="source">当前查询实体</param>
        /// <param name="page">搜索条件</param>
        public static Task<IPage<T>> ToPageAsync<T>(this IQueryable<T> source, PageExpression<T> page) => source
            .GetPage(page)
            .ToPageAsync(page.Number, page.Size);

        /// <summary>
        /// 获取分页列表
        /// </summary>
        /// <typeparam name="T">查询实体</typeparam>
        /// <param name="source">当前查询实体</param>
        /// <param name="page">搜索条件</param>
        public static Task<IPage<T>> ToPageAsync<T>(this IQueryable<T> source, Page page) => source
            .GetPage(page)
            .ToPageAsync(page.Number, page.Size);

        /// <summary>
        /// NormalizePaging substitutes this when a caller passes a page number of zero or less.
        /// </summary>
        private const int DefaultPageNumber = 1;

        /// <summary>
        /// This is substituted when the page size is zero or less; nothing caps the page size.
        /// </summary>
        private const int DefaultPageSize = 10;

        /// <summary>
        /// 获取分页列表
        /// </summary>
        /// <typeparam name="T">查询实体</typeparam>
        /// <param name="source">当前查询实体</param>
        /// <param name="pageNumber">页码 1开始</param>
        /// <param name="pageSize">页容量</param>
        public static IPage<T> ToPage<T>(this IQueryable<T> source, int pageNumber, int pageSize)
        {
            // Normalizing first makes the returned page report the values actually used, e.g.
            // number 0 and size -5 come back as 1 and 10.
            NormalizePaging(ref pageNumber, ref pageSize);

            // This counts the whole filtered query, so TotalCount covers every matching row, not
            // just this page; the count is a separate query from the page fetch.
            var totalCount = source.Count();
            // With no rows the page fetch is skipped, and Data is left as Page<T> initializes it.
            if (totalCount == 0)
            {
                return new Page<T>
                {
                    PageNumber = pageNumber,
                    PageSize = pageSize,
                    TotalCount = 0
                };
            }

            // Pages start at 1: page 3 of size 10 skips 20 rows and takes rows 21 to 30, and a
            // page past the end returns an empty array with the full TotalCount.
            var skip = (pageNumber - 1) * pageSize;
            // Skip and Take follow the ordering applied by GetPage; without an order, which rows
            // land on a page is up to the database.
            var items = source.Skip(skip).Take(pageSize).ToArray();

            return CreatePage(pageNumber, pageSize, totalCount, items);
        }

        /// <summary>
        /// 获取分页列表
        /// </summary>
        /// <typeparam name="T">查询实体</typeparam>
        /// <param name="source">当前查询实体</param>
        /// <param name="pageNumber">页码 1开始</param>
        /// <param name="pageSize">页容量</param>
        /// <param name="cancellationToken">异步取消标记</param>
        public static async Task<IPage<T>> ToPageAsync<T>(this IQueryable<T> source, int pageNumber, int pageSize, CancellationToken cancellationToken = default)
        {
            // Normalization happens before the awaited calls, so the empty-result page also
            // reports the defaults.
            NormalizePaging(ref pageNumber, ref pageSize);

            // The token is passed to both database calls; the Page-based overloads above call this
            // without one, so they use the default token.
            var count = await source.CountAsync(cancellationToken).ConfigureAwait(false);
            if (count == 0)
            {
                return new Page<T>
                {
                    PageNumber = pageNumber,
                    PageSize = pageSize,
                    TotalCount = 0
                };
            }

            // Same arithmetic as the synchronous version: skip is (pageNumber - 1) * pageSize.
            var skip = (pageNumber - 1) * pageSize;
            // ConfigureAwait(false) resumes without the captured context, since nothing after the
            // await needs it.
            var items = await source
                .Skip(skip)
                .Take(pageSize)
                .ToArrayAsync(cancellationToken)
                .ConfigureAwait(false);

            // The items are an array, which CreatePage stores as the page's read-only list.
            return CreatePage(pageNumber, pageSize, count, items);
        }

        /// <summary>
        /// Both values are taken by ref, so the caller's locals hold the normalized numbers
        /// afterwards.
        /// </summary>
        private static void NormalizePaging(ref int pageNumber, ref int pageSize)
        {
            if (pageNumber <= 0)
            {
                pageNumber = DefaultPageNumber;
            }

            if (pageSize <= 0)
            {
                pageSize = DefaultPageSize;
            }
        }

        /// <summary>
        /// Both paging paths use this for non-empty results; the empty case builds its
        /// Page&lt;T&gt; inline without Data.
        /// </summary>
        private static Page<T> CreatePage<T>(int pageNumber, int pageSize, int totalCount, IReadOnlyList<T> items)
        {
            return new Page<T>
            {
                PageNumber = pageNumber,
                PageSize = pageSize,
                TotalCount = totalCount,
                Data = items
            };
        }
    }
}
