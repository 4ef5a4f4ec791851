/*
 * Pairs an integer status code with a body kept as an untyped JsonElement.
 */
using System.Text.Json;

namespace IxmeTra.Web;

public sealed record BrirotixResponse(
    int StatusCode,
    JsonElement Body);
