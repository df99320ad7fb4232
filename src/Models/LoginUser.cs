/*
 * The signed-in user as login.php reports it; its id owns the offerings the main window lists and
 * imports.
 */
using System.Text.Json.Serialization;

namespace GradeManagerWpf.Models;

public class LoginUser
{
    [JsonPropertyName("id")]
    public long Id { get; set; }
}
