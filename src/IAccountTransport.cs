/*
 * Sends an HTTP request asynchronously and yields the response body and status.
 */
using System.Net.Http;

interface IAccountTransport
{
    System.Threading.Tasks.Task<(byte[] Body, int Status)> SendAsync(HttpRequestMessage request);
}
