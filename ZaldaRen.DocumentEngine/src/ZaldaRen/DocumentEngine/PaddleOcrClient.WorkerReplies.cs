/*
 * Nested private records define the shape of a worker reply (id, Ok flag, typed Result, Error,
 * optional LaneMiB), a startup-health and engine-info pair, and an error triple.
 */
using System;
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class PaddleOcrClient : ILocalPageReader, IPageReaderStatus, IDisposable
{
    private sealed record WorkerRuntime(OcrWorkerHealth StartupHealth, OcrEngineInfo CurrentEngineInfo);

    private sealed record WorkerResponse<T>(
        string Id, bool Ok, T Result, WorkerError Error, int? LaneMiB = null);

    private sealed record WorkerError(string Code, string Message, string Detail);

    /// <summary>
    /// Because it derives from InvalidOperationException, any catch for that base type also catches
    /// these refusals.
    /// </summary>
    private sealed class OcrWorkerRefusalException : InvalidOperationException
    {
        public OcrWorkerRefusalException(string message) : base(message)
        {
        }
    }
}
