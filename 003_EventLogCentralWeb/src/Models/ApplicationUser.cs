using Microsoft.AspNetCore.Identity;

namespace EventLogCentral.Web.Models;

/// <summary>The Identity user of the web console.</summary>
public class ApplicationUser : IdentityUser
{
}
