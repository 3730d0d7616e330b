/*
 * Outcome of processing one row, settable only through the private constructor and its two
 * factories. A success carries no reason, error code or exception data; a failure carries whatever
 * strings the caller passes.
 */
namespace Ixtetor.Galralin.Batching.EntityBatches;

public class EntityBatchRowResult
{
    public bool Success { get; private set; }

    public string Reason { get; private set; }

    public string ErrorCode { get; private set; }

    public string ExceptionData { get; private set; }

    private EntityBatchRowResult(bool success, string reason, string errorCode, string exceptionData)
    {
        Success = success;
        Reason = reason;
        ErrorCode = errorCode;
        ExceptionData = exceptionData;
    }

    public static EntityBatchRowResult CreateSuccess()
    {
        // default for string is null, so on success all three details are null.
        return new EntityBatchRowResult(true, default, default, default);
    }

    public static EntityBatchRowResult CreateFailed(string reason, string errorCode, string exceptionData)
    {
        return new EntityBatchRowResult(false, reason, errorCode, exceptionData);
    }
}
