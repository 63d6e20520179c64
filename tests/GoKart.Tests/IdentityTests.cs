/*
 * Runs the default Identity UI end to end: register, confirm through the link shown on the
 * confirmation page, log in and log out. Program requires a confirmed account, so every login
 * comes after confirmation. Each test uses a different email because the class shares one
 * database.
 */
using System.Text;
using System.Text.RegularExpressions;
using Mdm.DatabaseProvider.Data;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.DependencyInjection;
using static GoKart.Tests.GoKartFactory;

namespace GoKart.Tests;

/// <summary>
/// The project's own account pages, through the default UI's register, log in and log out.
/// </summary>
public class IdentityTests(GoKartFactory app) : IClassFixture<GoKartFactory>
{
    /// <summary>
    /// Meets the default password rules: an upper-case and a lower-case letter, a digit, a symbol
    /// and at least six characters.
    /// </summary>
    private const string Password = "Pilot#123";

    private async Task<string> RegisterAndGetConfirmLink(string email)
    {
        var page = await app.PostForm("/Identity/Account/Register", "/Identity/Account/Register",
            ("Input.Email", email), ("Input.Password", Password), ("Input.ConfirmPassword", Password));
        // Decodes the HTML-encoded link so its query string can be requested directly.
        return Decode(Regex.Match(page, "id=\"confirm-link\" href=\"([^\"]+)\"").Groups[1].Value);
    }

    private Task<string> LogIn(string email) => app.PostForm("/Identity/Account/Login", "/Identity/Account/Login?returnUrl=%2F",
        ("Input.Email", email), ("Input.Password", Password), ("Input.RememberMe", "false"));

    [Fact]
    public async Task RegisterConfirmLogInAndOut()
    {
        var link = await RegisterAndGetConfirmLink("pilot@example.com");

        // Replacing the first character after code= with A breaks the token, which must produce
        // the error page.
        Assert.Contains("Error confirming your email.", await app.Browser.GetStringAsync(Regex.Replace(link, "code=.", "code=A")));
        Assert.Contains("Thank you for confirming your email.", await app.Browser.GetStringAsync(link));
        Assert.Contains("Hello pilot@example.com!", await LogIn("pilot@example.com"));
        // Logging out is a post, so the antiforgery token is taken from the home page.
        var home = await app.PostForm("/", "/Identity/Account/Logout?returnUrl=%2F");
        Assert.DoesNotContain("Hello", home);
    }

    [Fact]
    public async Task ConfirmEmailWithoutParametersGoesHome()
    {
        var response = await app.Browser.GetAsync("/Identity/Account/ConfirmEmail");
        // The client follows redirects, so the final request URI shows where the redirect ended.
        Assert.Equal("/", response.RequestMessage.RequestUri.AbsolutePath);
        Assert.Equal("/", (await app.Browser.GetAsync("/Identity/Account/ConfirmEmailChange")).RequestMessage.RequestUri.AbsolutePath);
    }

    [Fact]
    public async Task ConfirmEmailChangeRenamesUser()
    {
        await app.Browser.GetStringAsync(await RegisterAndGetConfirmLink("racer@example.com"));
        using var scope = app.Services.CreateScope();
        var users = scope.ServiceProvider.GetRequiredService<UserManager<PlatformUser>>();
        var user = await users.FindByEmailAsync("racer@example.com");
        var token = await users.GenerateChangeEmailTokenAsync(user, "racer2@example.com");
        // The page expects the token Base64Url-encoded, so it is encoded that way after being
        // generated straight from the UserManager.
        var code = WebEncoders.Base64UrlEncode(Encoding.UTF8.GetBytes(token));

        var page = await app.Browser.GetStringAsync($"/Identity/Account/ConfirmEmailChange?userId={user.Id}&email=racer2@example.com&code={code}");
        Assert.Contains("Thank you for confirming your email change.", page);
        await app.PostForm("/", "/Identity/Account/Logout?returnUrl=%2F");
        // Hello with the new email shows that the change also renamed the user name used to log
        // in.
        Assert.Contains("Hello racer2@example.com!", await LogIn("racer2@example.com"));
        Assert.Contains("You do not have access", await app.Browser.GetStringAsync("/Identity/Account/AccessDenied"));
    }
}
