/*
 * Signs a user in to the course-management API. The username and password are posted as JSON to
 * login.php through one shared client, and the answer is read into a LoginResponse: on success it
 * carries the token, its expiry as "yyyy-MM-dd HH:mm:ss" and the user; a refusal comes back with
 * success false and the server's message. A network error, a timeout or a body that is not the
 * expected JSON throws.
 */
using GradeManagerWpf.Models;
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace GradeManagerWpf.Services
{
    public class LoginService
    {
        private static string ApiUrl =>
            (Environment.GetEnvironmentVariable("GRADE_MANAGER_API_URL")
             ?? "https://solvivo.org/GradeManagerAPI") + "/login.php";

        /// <summary>
        /// One static client serves every call; a request that runs past 15 seconds throws.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(15)
        };

        /// <summary>
        /// The body is read whatever the status, because a refused sign-in (401) still carries the
        /// server's message.
        /// </summary>
        public async Task<LoginResponse> LoginAsync(
            string username,
            string password)
        {
            using HttpResponseMessage response =
                await Client.PostAsJsonAsync(
                    ApiUrl,
                    new { username, password });

            LoginResponse? result;

            try
            {
                result = await response.Content.ReadFromJsonAsync<LoginResponse>();
            }
            catch (System.Text.Json.JsonException)
            {
                result = null;
            }

            return result
                ?? throw new InvalidOperationException(
                    $"Sign-in failed ({(int)response.StatusCode}).");
        }
    }

    public class LoginResponse
    {
        [JsonPropertyName("success")]
        public bool Success { get; set; }

        [JsonPropertyName("message")]
        public string? Message { get; set; }

        [JsonPropertyName("token")]
        public string? Token { get; set; }

        [JsonPropertyName("expires_at")]
        public string? ExpiresAt { get; set; }

        [JsonPropertyName("user")]
        public LoginUser? User { get; set; }
    }
}
