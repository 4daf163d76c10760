/*
 * Tests the auth controller's Login and RefreshJwt actions without a host. It covers blank
 * credentials, a login whose R2 worker cannot start under the nonexistent paths from
 * TestConfiguration, and a refresh whose new JWT must carry the caller's sid claim.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text.Json;
using Dramedor.R2API.Controllers;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging.Abstractions;

namespace Dramedor.R2API.Tests;

public class AuthControllerTests
{
    /// <summary>
    /// Shared across tests because Login needs no request context here.
    /// </summary>
    private static readonly AuthController Controller = new(NullLogger<AuthController>.Instance);

    [Theory]
    [InlineData("", "haslo")]
    [InlineData("jan", " ")]
    public void LoginWithoutUserOrPasswordIsBadRequest(string username, string password)
    {
        var result = Controller.Login(new UserCredentials { Username = username, Password = password });

        Assert.IsType<BadRequestObjectResult>(result);
    }

    [Fact]
    public void LoginWhoseWorkerCannotStartIsUnavailableAndFreesTheSlot()
    {
        // Two slots with counters reset. After the failed start, both must still be free.
        TestConfiguration.ConfigureWorkers(2);

        var result = Assert.IsType<ObjectResult>(
            Controller.Login(new UserCredentials { Username = "jan", Password = "haslo" }));

        Assert.Equal(StatusCodes.Status503ServiceUnavailable, result.StatusCode);
        // The result value is an anonymous object, so it is serialized to JSON to read its Err
        // property.
        Assert.StartsWith("Nie udało się uruchomić sesji R2",
            JsonSerializer.SerializeToElement(result.Value).GetProperty("Err").GetString());
        Assert.Equal(2, R2WorkerManager.GetStatus().AvailableWorkerSlots);
    }

    [Fact]
    public void RefreshKeepsTheSessionId()
    {
        // The user is authenticated as "Bearer" with a name claim and sid "session-1", which the
        // refreshed token must keep.
        var controller = new AuthController(NullLogger<AuthController>.Instance)
        {
            ControllerContext = new ControllerContext
            {
                HttpContext = new DefaultHttpContext
                {
                    User = new ClaimsPrincipal(new ClaimsIdentity(
                        [new Claim(ClaimTypes.Name, "jan"), new Claim("sid", "session-1")], "Bearer"))
                }
            }
        };

        var body = JsonSerializer.SerializeToElement(Assert.IsType<OkObjectResult>(controller.RefreshJwt()).Value);

        // ReadJwtToken only decodes the token; the signature is not validated here.
        var token = new JwtSecurityTokenHandler().ReadJwtToken(body.GetProperty("token").GetString());
        Assert.Equal("session-1", token.Claims.Single(claim => claim.Type == "sid").Value);
    }
}
