// Stand-in for the maker's KMWSDL.PasswordEncrypt library (not in the repo): its encoding of the device
// login password is not known here, so the password is passed on as given.
using System;

namespace KMWSDL.PasswordEncrypt;

public class PasswordEncrypt
{
    public string getPasswordString(string userId, string password)
    {
        if (userId == null)
            throw new ArgumentNullException(nameof(userId));
        return password ?? string.Empty;
    }
}
