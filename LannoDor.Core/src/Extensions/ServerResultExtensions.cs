/*
 * Turns a failed server result into a thrown exception, preferring the stored exception and
 * otherwise wrapping the error message. Results can also be passed through unchanged after their
 * exception is logged.
 */
using LannoDor.Client;

namespace LannoDor.Core.Extensions;
public static class ServerResultExtensions
{
    /// <summary>
    /// Throws in every case and never checks IsSuccessful.
    /// </summary>
    public static void Throw(this ServerResult response)
    {
        if (response.Exception != null)
            throw response.Exception;
        else throw new Exception(response.ErrorMessage);
    }

    public static TPayload ThrowIfError<TPayload>(this ServerResult<TPayload> serverResult)
    {
        // The stored exception is checked before IsSuccessful, so a result that carries an
        // exception throws even when marked successful. Payload is returned only when neither
        // check fires.
        if (serverResult.Exception != null)
            throw serverResult.Exception;
        else if (!serverResult.IsSuccessful)
            throw new Exception(serverResult.ErrorMessage);
        return serverResult.Payload;
    }

    /// <summary>
    /// Logs the stored exception, if any, and returns the result unchanged.
    /// </summary>
    public static ServerResult LogException(this ServerResult serverResult)
    {
        _ = serverResult.Exception?.LogException();
        return serverResult;
    }

    public static ServerResult<T> LogException<T>(this ServerResult<T> serverResult)
    {
        _ = serverResult.Exception?.LogException();
        return serverResult;
    }
}
