/*
 * Encrypts and decrypts passwords as strings, and checks a Windows account alone or against a
 * folder, answering each check with a message string.
 */
namespace Fennotra.WebserverSetup.Shared.Services.Interfaces
{
    public interface IUserAccountService
    {
        string EncryptPassword(string password);

        string DecryptPassword(string encryptedPassword);

        string ValidateWindowsAccount(string userName, string password);

        string ValidateFolderAccess(string userName, string password, string folder);
    }
}
