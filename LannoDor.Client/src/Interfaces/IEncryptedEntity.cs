namespace LannoDor.Client.Interfaces
{
    /// <summary>
    /// An entity with fields stored only in encrypted form: the repository encrypts before it
    /// writes and decrypts after it reads.
    /// </summary>
    public interface IEncryptedEntity
    {
        void EncryptFields(IFieldEncryptionService encryptionService);

        void DecryptFields(IFieldEncryptionService encryptionService);
    }
}
