/*
 * Completes an email change from a confirmation link. The token is decoded, the email is changed,
 * the new email is copied into the user name, and then the sign-in cookie is refreshed. Each step
 * that fails stops the chain and sets its own status message. The page is rendered in every case
 * except missing parameters or an unknown user.
 */
using System.Text;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.AspNetCore.Identity;
using Mdm.DatabaseProvider.Data;

namespace GoKart.Areas.Identity.Pages.Account;

public class ConfirmEmailChangeModel : PageModel
{
    private readonly UserManager<PlatformUser> _userManager;
    private readonly SignInManager<PlatformUser> _signInManager;

    public ConfirmEmailChangeModel(UserManager<PlatformUser> userManager, SignInManager<PlatformUser> signInManager)
    {
        _userManager = userManager;
        _signInManager = signInManager;
    }

    [TempData]
    public string StatusMessage { get; set; }

    public async Task<IActionResult> OnGetAsync(string userId, string email, string code)
    {
        if (userId == null || email == null || code == null)
        {
            return RedirectToPage("/Index");
        }

        var user = await _userManager.FindByIdAsync(userId);
        if (user == null)
        {
            return NotFound($"Unable to load user with ID '{userId}'.");
        }

        // Decoding is needed because the token was Base64Url-encoded for the query string;
        // ChangeEmailAsync expects the raw token text.
        code = Encoding.UTF8.GetString(WebEncoders.Base64UrlDecode(code));
        var result = await _userManager.ChangeEmailAsync(user, email, code);
        if (!result.Succeeded)
        {
            StatusMessage = "Error changing email.";
            return Page();
        }

        // In our UI email and user name are one and the same, so when we update the email
        // we need to update the user name.
        var setUserNameResult = await _userManager.SetUserNameAsync(user, email);
        // If this fails, the email has already been changed by the previous step, so the user name
        // and email no longer match.
        if (!setUserNameResult.Succeeded)
        {
            StatusMessage = "Error changing user name.";
            return Page();
        }

        // Refreshing reissues the cookie for this user, so the signed-in identity carries the new
        // user name and email rather than the old ones.
        await _signInManager.RefreshSignInAsync(user);
        StatusMessage = "Thank you for confirming your email change.";
        return Page();
    }
}
