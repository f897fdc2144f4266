/*
 * Immutable record reporting whether a component is installed, with code and message.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;

namespace PribeVo.App.Services.Ocr;

/// <summary>
/// Root defaults to null when callers omit it.
/// </summary>
internal sealed record DocumentAiComponentStatus(bool IsInstalled, string Code, string Message, string? Root = null);
