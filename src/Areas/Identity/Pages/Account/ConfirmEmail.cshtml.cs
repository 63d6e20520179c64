/*
 * Confirms a user's email address from a link that carries the user id and an encoded token. The
 * outcome is reported through a TempData status message that the page shows.
 */
using System.Text;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.AspNetCore.Identity;
using Mdm.DatabaseProvider.Data;

namespace GoKart.Areas.Identity.Pages.Account;

public class ConfirmEmailModel : PageModel
{
    private readonly UserManager<PlatformUser> _userManager;

    public ConfirmEmailModel(UserManager<PlatformUser> userManager)
    {
        _userManager = userManager;
    }

    [TempData]
    public string StatusMessage { get; set; }

    public async Task<IActionResult> OnGetAsync(string userId, string code)
    {
        // A link missing either parameter is not treated as an error; the visitor is simply sent
        // to the home page.
        if (userId == null || code == null)
        {
            return RedirectToPage("/Index");
        }

        var user = await _userManager.FindByIdAsync(userId);
        if (user == null)
        {
            return NotFound($"Unable to load user with ID '{userId}'.");
        }

        // The token arrives Base64Url-encoded so it can travel in a query string. It must be
        // decoded back to its UTF-8 text before ConfirmEmailAsync can validate it.
        code = Encoding.UTF8.GetString(WebEncoders.Base64UrlDecode(code));
        var result = await _userManager.ConfirmEmailAsync(user, code);
        // An invalid or expired token does not throw; it only yields the error message on the same
        // page.
        StatusMessage = result.Succeeded ? "Thank you for confirming your email." : "Error confirming your email.";
        return Page();
    }
}
