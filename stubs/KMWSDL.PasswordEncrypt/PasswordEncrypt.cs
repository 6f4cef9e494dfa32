// Stand-in for the maker's KMWSDL.PasswordEncrypt library (not in the repo): its encoding of the device
// login password is not known here, so the password is passed on as given.

namespace KMWSDL.PasswordEncrypt;

public class PasswordEncrypt
{
    public string getPasswordString(string userId, string password)
    {
        return password ?? string.Empty;
    }
}
