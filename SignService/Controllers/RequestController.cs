/*
 * Serves two HTTP endpoints. GetToken issues a bearer token that lasts 60 seconds, but only when
 * the query password equals the configured AuthPassword. getSignedMessage accepts only such a
 * token; it reads the request body as text and returns what ProcessMessageUtils.GetSignedMessage
 * makes of it. A client must therefore fetch a token first and post its message before the token
 * expires. The token is signed with the per-process key in AuthOptions, which Startup's bearer
 * validation also uses, so tokens from an earlier run of the process no longer validate.
 */
using System.Text;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using SignService.Model;

namespace SignService.Controllers;
[ApiController]
[Route("/[controller]")]
public class RequestController : Controller
{
    /// <summary>
    /// The singleton registered in Startup; it supplies AuthPassword and is passed whole to the
    /// signer.
    /// </summary>
    private readonly ConfigOptions startConfig;

    public RequestController(ConfigOptions config)
    {
        startConfig = config;
    }
    /// <summary>
    /// Подписывает полученное сообщение и возвращает его
    /// </summary>
    /// <returns></returns>
    [Authorize]
    [HttpPost("getSignedMessage")]
    public IActionResult GetSignedMessage()
    {
        using (MemoryStream ms = new MemoryStream())
        {
            // The whole body is buffered before decoding because the signer takes one string; Wait
            // blocks the request thread until the copy ends.
            Request.Body.CopyToAsync(ms).Wait();
            // Invalid UTF-8 byte sequences become replacement characters rather than raising an
            // error.
            string message = Encoding.UTF8.GetString(ms.ToArray());
            Program.Logger.Info($"Принято сообщение от {Request.HttpContext.Connection.RemoteIpAddress}");
            string signedMessage = ProcessMessageUtils.GetSignedMessage(message, startConfig); //высер сообщения.
            // A null or empty signer result becomes a problem response with status 418 instead of
            // an empty 200.
            if (string.IsNullOrEmpty(signedMessage))
            {
                Program.Logger.Error($"Пустое сообщение на выходе подписи");
                return Problem("Пустое сообщение на выходе подписи", statusCode: 418);
            }
            else
            {
                Program.Logger.Info($"Клиенту {Request.HttpContext.Connection.RemoteIpAddress} отправляется подписанное сообщение");
                return Ok(signedMessage);
            }
        }
    }
    /// <summary>
    /// This action has no Authorize attribute and no verb attribute, so any caller can reach it
    /// with any HTTP method.
    /// </summary>
    [Route("GetToken")]
    public IActionResult GenerateJwtToken([FromQuery] string? pass)
    {
        Program.Logger.Info($"Запрошена авторизация от {Request.HttpContext.Connection.RemoteIpAddress}");
        // Null means the password was wrong or empty.
        ClaimsIdentity? claims = Indentity(pass);
        if (claims is null)
        {
            Program.Logger.Error("Не верный пароль");
            return Unauthorized("Invalid password");
        }
        else
        {
            var signingCredentials = new Microsoft.IdentityModel.Tokens.SigningCredentials
            (SignedWorker.AuthOptions.AuthKey, Microsoft.IdentityModel.Tokens.SecurityAlgorithms.HmacSha256);

            // No issuer or audience is set, which matches Startup turning those checks off;
            // lifetime is still validated, within the library's default clock skew.
            JwtSecurityToken jwt = new JwtSecurityToken(
            claims: claims.Claims,
            expires: DateTime.Now.AddSeconds(60),
            signingCredentials: signingCredentials);

            string encodedJwt = new JwtSecurityTokenHandler().WriteToken(jwt);
            Program.Logger.Info("Авторизация успешна");
            return Ok(encodedJwt);
        }
    }
    /// <summary>
    /// An empty or null password never matches, even when AuthPassword is empty too; for example
    /// AuthPassword "" and pass "" returns null, so a blank configured password blocks every token.
    /// </summary>
    ClaimsIdentity? Indentity(string pass)
    {
        if ((startConfig.AuthPassword == pass) && !string.IsNullOrEmpty(pass))
        {
            var claims = new List<Claim>
            {
                new Claim(ClaimTypes.Name, "SignClient"),
                new Claim(ClaimTypes.Role, "SignClient")
            };
            // Name and role claim types are given explicitly, so the identity's Name and role both
            // resolve to SignClient.
            return new ClaimsIdentity(claims, "Token", ClaimTypes.Name, ClaimTypes.Role);
        }
        return null;
    }
}
