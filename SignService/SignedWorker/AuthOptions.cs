/*
 * Generates one random 32-byte token-signing key per process run.
 */
using Microsoft.IdentityModel.Tokens;

namespace SignedWorker;
class AuthOptions
{
    public static SymmetricSecurityKey AuthKey = new SymmetricSecurityKey(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
}
