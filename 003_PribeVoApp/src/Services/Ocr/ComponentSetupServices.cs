/*
 * Declares two immutable records: a downloadable component package with its size, hash and
 * expansion limit, and installation progress stages.
 */
using PribeVo.Core;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.Loader;
using System.Security.Cryptography;

namespace PribeVo.App.Services.Ocr;

internal sealed record ComponentPackage(
    Uri Url,
    long Bytes,
    string Sha256,
    long MaximumExpandedBytes);

internal sealed record ComponentInstallProgress(
    string Stage,
    long Completed = 0,
    long Total = 0);
