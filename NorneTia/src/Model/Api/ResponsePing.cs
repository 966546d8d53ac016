/*
 * Response to ping. Only the inherited status code is carried.
 */
namespace NorneTia.Model.Api;

public class ResponsePing : ApiResponse
{
}
