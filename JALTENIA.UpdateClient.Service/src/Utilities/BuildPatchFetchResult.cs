/*
 * Positional record holding a success flag, the fetched bytes and the HTTP status code.
 */
using System.Net;

namespace JALTENIA.UpdateClient.Service.Utilities;

public record BuildPatchFetchResult(bool Success, byte[] Data, HttpStatusCode StatusCode);
