/*
 * Sign-in through LoginService, the call LoginWindow makes, against the API stand-in.
 */
using GradeManagerWpf.Services;

namespace GradeManagerWpf.Tests;

[Collection("API stand-in")]
public class SignInTests
{
    [Fact]
    public async Task AUserFromUsersJsonGetsTheirIdATokenAndAnExpiry()
    {
        var result = await new LoginService().LoginAsync("lecturer", "lecturer123");

        Assert.True(result.Success);
        Assert.Equal(7, result.User!.Id);
        Assert.False(string.IsNullOrEmpty(result.Token));

        var expiresAt = DateTime.ParseExact(
            result.ExpiresAt!, "yyyy-MM-dd HH:mm:ss", null);
        // ExpiresAt is parsed in the current culture and cut to whole seconds, so the lower bound
        // of 7.9 hours leaves six minutes of slack below the eight-hour lifetime.
        Assert.InRange(expiresAt, DateTime.Now.AddHours(7.9), DateTime.Now.AddHours(8));
    }

    [Fact]
    public async Task AWrongPasswordIsRefusedWithTheServersMessage()
    {
        var result = await new LoginService().LoginAsync("lecturer", "wrong");

        Assert.False(result.Success);
        // The message must be the server's own text, passed through unchanged.
        Assert.Equal("Invalid username or password.", result.Message);
        Assert.Null(result.Token);
    }
}
