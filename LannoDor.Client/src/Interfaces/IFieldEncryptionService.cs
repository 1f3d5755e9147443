/*
 * String encryption for entity fields, with an asynchronous setup step.
 */
namespace LannoDor.Client.Interfaces
{
    public interface IFieldEncryptionService
    {
        Task InitializeAsync();

        string Encrypt(string plainText);

        string Decrypt(string cipherText);
    }
}
