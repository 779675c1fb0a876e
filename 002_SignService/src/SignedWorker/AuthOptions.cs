using Microsoft.IdentityModel.Tokens;

namespace SignedWorker;
class AuthOptions
{
    public static SymmetricSecurityKey AuthKey = new SymmetricSecurityKey(Guid.NewGuid().ToByteArray());
}
