/*
 * Maps the JSON keys success and message, where success is an integer, not a boolean.
 */
using Newtonsoft.Json;

namespace JALRONO.Models.Responses;
public class EliminarLogoEmpresaResponse
{
    [JsonProperty("success")]
    public int Success { get; set; }
    [JsonProperty("message")]
    public string? Message { get; set; }
}
