/*
 * Downloads the learning outcomes for one course offering from a remote JSON endpoint and returns
 * them as a list, or null. The query string is built from the escaped course code, academic year
 * and semester. It is sent with a bearer token through one shared client. The body is read into a
 * private wrapper whose success flag and outcome list decide the result. A network error, a
 * timeout, a non-success status, a malformed body and a reported failure all give null, so callers
 * cannot tell them apart.
 */
using GradeManagerWpf.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace GradeManagerWpf.Services
{
    public class CourseSyllabusService
    {
        private static string ApiUrl =>
            (Environment.GetEnvironmentVariable("GRADE_MANAGER_API_URL")
             ?? "https://solvivo.org/GradeManagerAPI") + "/get_course_syllabus.php";

        /// <summary>
        /// One static client serves every call. A request that runs past 15 seconds makes SendAsync
        /// throw, and the catch below turns that into null.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(15)
        };

        public async Task<List<LearningOutcomeItem>?> GetLatestLearningOutcomes(
            string token,
            string courseCode,
            string academicYear,
            string semester)
        {
            try
            {
                // Each value is escaped so that a space or '&' cannot break the query, e.g. "CS
                // 101" becomes course_code=CS%20101.
                string url =
                    $"{ApiUrl}?course_code={Uri.EscapeDataString(courseCode)}" +
                    $"&academic_year={Uri.EscapeDataString(academicYear)}" +
                    $"&semester={Uri.EscapeDataString(semester)}";

                using HttpRequestMessage request =
                    new HttpRequestMessage(HttpMethod.Get, url);

                request.Headers.Authorization =
                    new AuthenticationHeaderValue("Bearer", token);

                request.Headers.UserAgent.ParseAdd("GradeManager/2.0");

                using HttpResponseMessage response =
                    await Client.SendAsync(request);

                if (!response.IsSuccessStatusCode)
                    return null;

                await using Stream stream =
                    await response.Content.ReadAsStreamAsync();

                SyllabusResponse? result =
                    await JsonSerializer.DeserializeAsync<SyllabusResponse>(
                        stream,
                        new JsonSerializerOptions
                        {
                            PropertyNameCaseInsensitive = true
                        });

                // A JSON null body gives a null result and also returns null. A body with success
                // true and an empty array returns an empty list, not null.
                if (result?.Success != true ||
                    result.LearningOutcomes == null)
                    return null;

                return result.LearningOutcomes;
            }
            catch
            {
                return null;
            }
        }

        private class SyllabusResponse
        {
            [JsonPropertyName("success")]
            public bool Success { get; set; }

            [JsonPropertyName("learning_outcomes")]
            public List<LearningOutcomeItem> LearningOutcomes { get; set; }
        }
    }
}
