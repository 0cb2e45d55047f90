/*
 * Covers Result composition and the exception types that feed it. It also checks the ApiResult
 * JSON envelope and conversion, status codes mapped by UnifyContext, and error-code enums whose
 * metadata supplies a message template and HTTP status. Guard helpers in Ensure and Throw are
 * checked for parameter names, formatted messages and status codes. UnifyContext and
 * ErrorCodeRegistry hold static state, so a change made to them here remains for later tests
 * unless it is cleared.
 */
using System.ComponentModel;
using System.Text.Json;
using SyleZo.Core.Exceptions;
using SyleZo.Core.Results;
using SyleZo.Core.Serialization;
using Xunit;

namespace SyleZo.Core.Tests;

/// <summary>
/// Marked with ErrorCodeType so that RegisterFromAssembly picks it up. Its metadata gives a message
/// template with one placeholder and status 404.
/// </summary>
[ErrorCodeType]
public enum OrderErrorCode
{
    [ErrorCodeItemMetadata("订单{0}不存在", StatusCode = 404)]
    OrderNotFound = 42001
}

public class ResultAndExceptionTests
{
    [Fact]
    public void R1_ResultComposes()
    {
        var doubled = Result.Ok(5).Map(x => x * 2);
        Assert.Equal(10, doubled.Value);
        Assert.Equal(11, doubled.Bind(x => Result.Ok(x + 1)).Value);

        // The exception's message becomes the Error of the failed result.
        var failed = Result.Try<int>(() => throw new InvalidOperationException("boom"));
        Assert.True(failed.IsFailure);
        Assert.Equal("boom", failed.Error);
        // Map skips a failed result, so Match takes the failure branch.
        Assert.Equal("fallback", failed.Map(x => x.ToString()).Match(v => v, _ => "fallback"));

        // One failing result is enough to make the combination fail.
        Assert.True(Result.Combine(Result.Ok(), Result.Fail("first"), Result.Fail("second")).IsFailure);
        Assert.Equal(ResultErrorType.NotFound, Result.NotFound<int>("gone").ErrorType);

        // A BusinessException gives its error code and message to the failed result.
        var business = Result.Fail(new BusinessException(CommonErrorCode.NotFound, "缺少"));
        Assert.Equal((CommonErrorCode.NotFound, "缺少"), (business.ErrorCode, business.Error));
        var auth = Result.Fail(new AuthenticationException("过期", AuthErrorCode.TokenExpired));
        Assert.Equal(AuthErrorCode.TokenExpired, auth.ErrorCode);
        Assert.Equal(ResultErrorType.Validation, Result.Fail(new ValidationException("bad")).ErrorType);
    }

    [Fact]
    public void R2_ApiResultEnvelope()
    {
        var ok = JsonDocument.Parse(JSON.Serialize(ApiResult<int>.Ok(7))).RootElement;
        Assert.True(ok.GetProperty("success").GetBoolean());
        Assert.Equal(7, ok.GetProperty("data").GetInt32());
        Assert.True(ok.TryGetProperty("timestamp", out _));

        var fail = JsonDocument.Parse(JSON.Serialize(ApiResult.Fail(1001, "参数错误"))).RootElement;
        Assert.False(fail.GetProperty("success").GetBoolean());
        Assert.Equal(1001, fail.GetProperty("errorCode").GetInt32());
        Assert.Equal("参数错误", fail.GetProperty("message").GetString());

        var fromResult = Result.Fail<int>("没有", 404).ToApiResult();
        // The 404 passed to Fail becomes the envelope's ErrorCode, boxed as an object.
        Assert.Equal(("没有", (object?)404), (fromResult.Message, fromResult.ErrorCode));
        var withMessage = Result.Ok().ToApiResult("已保存");
        var typedWithMessage = Result.Ok(7).ToApiResult("已保存");
        // The message goes through on both the untyped and typed paths; TraceId stays null unless
        // one is passed.
        Assert.Equal(("已保存", (string?)null, "已保存", 7), (withMessage.Message, withMessage.TraceId, typedWithMessage.Message, typedWithMessage.Data));
        Assert.Equal("t-1", Result.Ok(7).ToApiResult(traceId: "t-1").TraceId);

        var data = new ValidationResultData { Errors = [new ValidationError("Name", "required", "too short")] };
        // One ValidationError with two messages gives TotalErrors 2, so each message is counted
        // rather than each member.
        Assert.Equal((2, true, false), (data.TotalErrors, data.HasErrors, data.IsValid));
        Assert.False((ValidationResultData.Empty() with { Errors = data.Errors }).IsValid);
        // IsValid still follows the errors after a with-copy and after a JSON round trip.
        Assert.False(JSON.Deserialize<ValidationResultData>(JSON.Serialize(data))!.IsValid);
    }

    [Fact]
    public void R3_UnifyContextMapsExceptionsToStatusCodes()
    {
        Assert.Equal(404, UnifyContext.GetStatusCode(new NotFoundException("x")));
        Assert.Equal(401, UnifyContext.GetStatusCode(new UnauthorizedException("x")));
        Assert.Equal(403, UnifyContext.GetStatusCode(new ForbiddenException("x")));
        Assert.Equal(400, UnifyContext.GetStatusCode(new ValidationException("x")));
        // The custom mapping is global, so the finally block removes it even if the assertion
        // fails.
        UnifyContext.SetStatusCode<TimeoutException>(504);
        try
        {
            Assert.Equal(504, UnifyContext.GetStatusCode(new TimeoutException()));
        }
        finally
        {
            UnifyContext.ClearStatusCode<TimeoutException>();
        }
    }

    [Fact]
    public void E1_ErrorCodesCarryTheirMetadata()
    {
        var exception = OrderErrorCode.OrderNotFound.ToException(42);
        // ToException(42) fills the {0} placeholder and takes the status from the enum metadata.
        Assert.Equal("订单42不存在", exception.Message);
        Assert.Equal(404, exception.StatusCode);

        ErrorCodeRegistry.Register("PAY_001", "支付失败");
        Assert.Equal("支付失败", ErrorCodeRegistry.GetMessage("PAY_001"));
        // The scan registers at least OrderNotFound, so GetMessage can format its template by enum
        // value.
        Assert.True(ErrorCodeRegistry.RegisterFromAssembly(typeof(OrderErrorCode).Assembly) >= 1);
        Assert.Equal("订单7不存在", ErrorCodeRegistry.GetMessage(OrderErrorCode.OrderNotFound, 7));
    }

    [Fact]
    public void E2_GuardsAndTypedExceptions()
    {
        string? missing = null;
        // ParamName comes from the argument expression, so it is the variable name "missing".
        Assert.Equal("missing", Assert.Throws<ArgumentNullException>(() => Ensure.NotNull(missing)).ParamName);
        Assert.Throws<ArgumentException>(() => Ensure.NotNullOrWhiteSpace(" "));
        Assert.Throws<ArgumentOutOfRangeException>(() => Ensure.Positive(0));

        var biz = Assert.Throws<BusinessException>(() => Throw.If(true, CommonErrorCode.InvalidParameter));
        Assert.Equal(CommonErrorCode.InvalidParameter, biz.ErrorCode);
        // Without arguments the {0} placeholder is left unformatted; the next call fills it with
        // "age".
        Assert.Equal("参数无效: {0}", biz.Message);
        Assert.Equal("参数无效: age", Assert.Throws<BusinessException>(() => Throw.If(true, CommonErrorCode.InvalidParameter, "age")).Message);
        Assert.Equal("missing 不能为空", Assert.Throws<BusinessException>(() => Throw.IfNull(missing)).Message);
        Assert.Equal("订单缺失", Assert.Throws<ValidationException>(() => Throw.Validation("订单缺失")).Message);
        // The message is built from the type name and the id.
        Assert.Equal("Customer with id '5' was not found", Assert.Throws<NotFoundException>(() => Throw.NotFound<Customer>(5)).Message);
        Assert.Equal(401, Assert.Throws<UnauthorizedException>(() => Throw.Unauthorized()).StatusCode);

        var located = new BusinessException("x").WithCallerContext();
        // WithCallerContext records where it was called, so the location contains this test
        // method's name.
        Assert.Contains(nameof(E2_GuardsAndTypedExceptions), located.GetCallerLocation());
    }
}
