using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using BCrypt.Net;
using PribeVo.Core;

namespace PribeVo.App.Services;

/// <summary>
/// One public social link; DisplayOrder positions it among the others shown.
/// </summary>
internal sealed record PribeVoPublicSocialLink(string Platform, string Url, int DisplayOrder);
