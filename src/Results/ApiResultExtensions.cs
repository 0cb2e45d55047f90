/*
 * Builds modified copies of ApiResult and ApiResult<T> so that calls such as
 * result.WithTraceId(id).WithExtra(k, v) can be chained. Each method checks the incoming result
 * with Ensure.NotNull, then returns a new instance. The new instance copies every field from the
 * source and replaces only the trace id or the extras, and the source object's properties are
 * never reassigned. The trace-id methods pass result.Extras along as it stands. The extras methods
 * build a fresh dictionary from it and write the new entries into that copy.
 */
using SyleZo.Core.Exceptions;

namespace SyleZo.Core.Results
{
    /// <summary>
    /// ApiResult 扩展方法类
    /// 提供流畅的操作和链式调用
    /// </summary>
    public static class ApiResultExtensions
    {
        #region 无值结果扩展方法

        /// <summary>
        /// 添加追踪ID
        /// </summary>
        /// <param name="result">API 无值结果</param>
        /// <param name="traceId">追踪 ID</param>
        public static ApiResult WithTraceId(this ApiResult result, string traceId)
        {
            // Checked first because every line below reads properties of result.
            Ensure.NotNull(result, nameof(result));
            return new ApiResult
            {
                Success = result.Success,
                ErrorCode = result.ErrorCode,
                Message = result.Message,
                TraceId = traceId,
                Timestamp = result.Timestamp,
                Extras = result.Extras
            };
        }

        /// <summary>
        /// 添加额外信息（批量）
        /// </summary>
        /// <param name="result">API 无值结果</param>
        /// <param name="extras">额外信息字典</param>
        public static ApiResult WithExtras(this ApiResult result, Dictionary<string, object>? extras)
        {
            Ensure.NotNull(result, nameof(result));
            // Copying into a new dictionary keeps the merge from writing into the dictionary that
            // the source result still references. A source without extras starts from an empty
            // dictionary.
            var newExtras = result.Extras != null
                ? new Dictionary<string, object>(result.Extras)
                : new Dictionary<string, object>();

            // A null extras argument is allowed and yields a copy that holds only the existing
            // entries.
            if (extras != null)
            {
                foreach (var kvp in extras)
                {
                    // The indexer overwrites duplicate keys instead of throwing, so incoming
                    // values win: existing {a:1} merged with {a:2, b:3} gives {a:2, b:3}.
                    newExtras[kvp.Key] = kvp.Value;
                }
            }

            return new ApiResult
            {
                Success = result.Success,
                ErrorCode = result.ErrorCode,
                Message = result.Message,
                TraceId = result.TraceId,
                Timestamp = result.Timestamp,
                Extras = newExtras
            };
        }

        /// <summary>
        /// 添加额外信息（单个）
        /// </summary>
        /// <param name="result">API 无值结果</param>
        /// <param name="key">额外信息键</param>
        /// <param name="value">额外信息值</param>
        public static ApiResult WithExtra(this ApiResult result, string key, object? value)
        {
            Ensure.NotNull(result, nameof(result));
            // The key is checked before the copy is built, so a rejected key costs no dictionary
            // allocation.
            Ensure.NotNullOrWhiteSpace(key, nameof(key));

            var newExtras = result.Extras != null
                ? new Dictionary<string, object>(result.Extras)
                : new Dictionary<string, object>();

            // The null-forgiving operator only silences the nullable warning. A null value is
            // stored under the key as given and replaces any earlier value for that key.
            newExtras[key] = value!;

            return new ApiResult
            {
                Success = result.Success,
                ErrorCode = result.ErrorCode,
                Message = result.Message,
                TraceId = result.TraceId,
                Timestamp = result.Timestamp,
                Extras = newExtras
            };
        }

        #endregion

        #region 有值结果扩展方法

        /// <summary>
        /// 添加追踪ID
        /// </summary>
        /// <typeparam name="T">数据类型</typeparam>
        /// <param name="result">API 结果</param>
        /// <param name="traceId">追踪 ID</param>
        public static ApiResult<T> WithTraceId<T>(this ApiResult<T> result, string traceId)
        {
            Ensure.NotNull(result, nameof(result));
            // Data is carried over along with the other fields; only TraceId takes the new value.
            return new ApiResult<T>
            {
                Success = result.Success,
                Data = result.Data,
                ErrorCode = result.ErrorCode,
                Message = result.Message,
                TraceId = traceId,
                Timestamp = result.Timestamp,
                Extras = result.Extras
            };
        }

        /// <summary>
        /// 添加额外信息（批量）
        /// </summary>
        /// <typeparam name="T">数据类型</typeparam>
        /// <param name="result">API 结果</param>
        /// <param name="extras">额外信息字典</param>
        public static ApiResult<T> WithExtras<T>(this ApiResult<T> result, Dictionary<string, object>? extras)
        {
            Ensure.NotNull(result, nameof(result));
            // Uses the same copy-then-merge steps as the non-generic overload, and also copies
            // Data into the new result.
            var newExtras = result.Extras != null
                ? new Dictionary<string, object>(result.Extras)
                : new Dictionary<string, object>();

            if (extras != null)
            {
                foreach (var kvp in extras)
                {
                    newExtras[kvp.Key] = kvp.Value;
                }
            }

            return new ApiResult<T>
            {
                Success = result.Success,
                Data = result.Data,
                ErrorCode = result.ErrorCode,
                Message = result.Message,
                TraceId = result.TraceId,
                Timestamp = result.Timestamp,
                Extras = newExtras
            };
        }

        /// <summary>
        /// 添加额外信息（单个）
        /// </summary>
        /// <typeparam name="T">数据类型</typeparam>
        /// <param name="result">API 结果</param>
        /// <param name="key">额外信息键</param>
        /// <param name="value">额外信息值</param>
        public static ApiResult<T> WithExtra<T>(this ApiResult<T> result, string key, object? value)
        {
            Ensure.NotNull(result, nameof(result));
            Ensure.NotNullOrWhiteSpace(key, nameof(key));

            var newExtras = result.Extras != null
                ? new Dictionary<string, object>(result.Extras)
                : new Dictionary<string, object>();

            // As in the non-generic version, setting by indexer replaces an existing entry with
            // the same key rather than throwing.
            newExtras[key] = value!;

            return new ApiResult<T>
            {
                Success = result.Success,
                Data = result.Data,
                ErrorCode = result.ErrorCode,
                Message = result.Message,
                TraceId = result.TraceId,
                Timestamp = result.Timestamp,
                Extras = newExtras
            };
        }

        #endregion
    }
}
