/*
 * Login request body; firma defaults to 1, and the DefaultValue attributes don't initialize
 * Username or Password.
 */
using System.ComponentModel;

namespace Dramedor.R2API;

public class UserCredentials
{
    [DefaultValue("")] public string Username { get; set; }
    [DefaultValue("")] public string Password { get; set; }
    public string Reason { get; set; } = string.Empty;
    public int firma { get; set; } = 1;
}
